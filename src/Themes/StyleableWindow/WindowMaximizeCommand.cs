/*
 * Command for custom window chrome that switches the Window passed as its parameter between
 * maximized and normal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    public class WindowMaximizeCommand : ICommand
    {
        public WindowMaximizeCommand()
        {
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter is Window windowInstance)
            {
                if (windowInstance.WindowState == WindowState.Maximized)
                {
                    // Gives back the resizing and the height that maximizing took.
                    windowInstance.WindowState = WindowState.Normal;
                    windowInstance.ResizeMode = ResizeMode.CanResize;
                    windowInstance.MaxHeight = double.PositiveInfinity;
                }
                else
                {
                    // Caps the height at the desktop work area, which leaves out the taskbar, so
                    // the maximized window does not cover it. Resizing is then disabled while
                    // maximized.
                    windowInstance.MaxHeight = SystemParameters.WorkArea.Height;
                    windowInstance.ResizeMode = ResizeMode.NoResize;
                    windowInstance.WindowState = WindowState.Maximized;
                }
            }
        }
    }
}
