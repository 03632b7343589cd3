/*
 * Opens the window's native system menu at a given screen point through Win32 calls. When the user
 * picks a command, it posts that command back to the window as WM_SYSCOMMAND so the window carries
 * it out.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    public static class SystemMenuManager
    {
        public static void ShowMenu(Window targetWindow, Point menuLocation)
        {
            if (targetWindow == null)
            {
                throw new ArgumentNullException("TargetWindow is null.");
            }

            int menuLeft;
            int menuTop;

            try
            {
                // Convert.ToInt32 rounds half to even, so 10.5 becomes 10 and 11.5 becomes 12.
                menuLeft = Convert.ToInt32(menuLocation.X);
                menuTop = Convert.ToInt32(menuLocation.Y);
            }
            catch (OverflowException)
            {
                // default to (0,0) topleft if conversion fails.
                menuLeft = 0;
                menuTop = 0;
            }

            var windowMessageSysCommand = (uint)WIN32WindowMessages.WM_SYSCOMMAND;
            var returnCmd = 0;
            // With TPM_RETURNCMD, TrackPopupMenuEx returns the chosen item instead of sending it.
            // That is why it is posted manually afterwards.
            var trackPopupFlags = TRACKPOPUPMENUWINAPISTYLE.TPM_RETURNCMD;

            // This is the hWnd to the window we want to show the system menu for.
            var targetWindowHandle = new WindowInteropHelper(targetWindow).Handle;

            returnCmd = NativeMethods.TrackPopupMenuEx(NativeMethods.GetSystemMenu(targetWindowHandle, false), (uint)trackPopupFlags, menuLeft, menuTop, targetWindowHandle, IntPtr.Zero);

            // Return is FALSE or the CMD ID. 
            // Most possible cause of zero result is the user escaped the menu 
            // so this is not an exception condition hence we don't throw.
            if (returnCmd == 0)
            {
                return;
            }

            // Perform the action user opted for.
            NativeMethods.PostMessage(targetWindowHandle, windowMessageSysCommand, new IntPtr(returnCmd), IntPtr.Zero);
        }
    }
}
