/*
 * Win32 entry points imported by P/Invoke: kernel32 calls that load a library, look up an exported
 * function by name and free the library, and user32 calls that send or post window messages,
 * register a message name and find a window by class and title.
 */
using System;
using System.Runtime.InteropServices;

namespace GPSEQ
{
    /// Interface to system implementation for loadable libraries.
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll")]
        public static extern int SendMessage(int hWnd, int msg, int wParam, uint lParam);

        [DllImport("user32.dll")]
        public static extern int PostMessage(int hWnd, int msg, int wParam, uint lParam);

        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string messageName);

        [DllImport("user32.dll")]
        public static extern int FindWindow(string wclass, string title);
    }
}
