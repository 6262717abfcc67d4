/*
 * Win32 declarations from user32.dll for finding a top-level window by class or title and for
 * changing its z-order, position and size. HWND_TOPMOST combined with SWP_NOMOVE and SWP_NOSIZE
 * raises a window to topmost without moving or resizing it.
 */
using System;
using System.Windows;

using System.Runtime.InteropServices;
using System.Windows.Interop;


namespace MellaLor.Util
{
    public static class DialogHelper
    {
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                                                int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);


        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;

    }
}
