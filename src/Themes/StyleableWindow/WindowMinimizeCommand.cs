/*
 * Command for custom window chrome that minimizes the Window passed as its parameter.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    public class WindowMinimizeCommand : ICommand
    {
        public WindowMinimizeCommand()
        {
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // A null or non-Window parameter does nothing.
            if (parameter is Window windowInstance)
            {
                windowInstance.WindowState = WindowState.Minimized;
            }
        }
    }
}
