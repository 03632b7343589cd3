/*
 * Declares user32.dll imports for getting a window's system menu, showing a menu as a popup at
 * screen coordinates, posting a window message, and enabling or disabling a menu item. Callers
 * pass raw handles and Win32 flag values.
 */
using System;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    internal static class NativeMethods
    {

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern int TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }

    internal enum WIN32WindowMessages : uint
    {
        WM_SYSCOMMAND = 0x0112
    }

    internal enum TRACKPOPUPMENUWINAPISTYLE : uint
    {
        TPM_RETURNCMD = 0x0100
    }
}
