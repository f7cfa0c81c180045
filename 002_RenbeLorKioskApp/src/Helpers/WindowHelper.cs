using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RenbeLor.KioskApp.Helpers
{
    public static class WindowHelper
    {
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;

        public static IntPtr GetWindowHandle(Window window) => new WindowInteropHelper(window).Handle;

        /// <summary>
        /// Runs the action on the window's own thread and waits for it.
        /// </summary>
        public static void OnMainThread(Window window, Action action) => window.Dispatcher.Invoke(action);

        /// <summary>
        /// Puts the window above all windows that are not topmost, without moving, sizing or
        /// activating it.
        /// </summary>
        public static void SetWindowAsTop(IntPtr windowHandle) =>
            SetWindowPos(windowHandle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    }
}
