/*
 * Command for custom window chrome that closes the Window passed as its parameter. Any other
 * parameter is ignored.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    public class WindowCloseCommand : ICommand
    {
        public WindowCloseCommand()
        {
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // A null or non-Window parameter does nothing, and CanExecute is always true.
            if (parameter is Window windowInstance)
            {
                windowInstance.Close();
            }
        }
    }
}
