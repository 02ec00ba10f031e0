/*
 * Shows or hides the process's console window through Win32 calls. Showing creates a new console
 * when the process has none, and otherwise restores the existing window. Hiding passes the current
 * console handle to ShowWindow.
 */
using System;
using System.Runtime.InteropServices;

namespace PrinoNor.Updater
{
    class ConsoleWindow
    {
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// A zero handle means no console is attached, so AllocConsole creates a new one and
        /// ShowWindow is only used for an existing window.
        /// </summary>
        public static void ShowConsoleWindow()
        {
            var handle = GetConsoleWindow();

            if (handle == IntPtr.Zero)
            {
                AllocConsole();
            }
            else
            {
                ShowWindow(handle, SW_SHOW);
            }
        }

        public static void HideConsoleWindow()
        {
            ShowWindow(GetConsoleWindow(), SW_HIDE);
        }
    }
}
