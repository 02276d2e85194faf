// Stand-in for the host's utility classes.
using System;
using System.Runtime.InteropServices;

namespace AutoMate.Utilities.WinApi
{
    public static class Windows
    {
        /// <summary>Brings a window to the front (user32; Windows only).</summary>
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}

namespace AutoMate.Utilities.v11
{
    public static class InfoManager
    {
        /// <summary>Whether the host runs as the BPA server, where subtasks start only from task files.</summary>
        public static bool IsBPA { get; set; }
    }
}
