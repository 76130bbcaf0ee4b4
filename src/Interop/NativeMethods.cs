using System;
using System.Runtime.InteropServices;

namespace Interop
{
    // Contains data for Windows DllImport "GetLastInputInfo" method invoked by IdleTimer::GetSystemIdleTime().
    internal static class NativeMethods
    {
        // Retrieves the time of the last input event.
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetLastInputInfo(ref LastInputInfo lastInputInfo);

        // Retrieves the number of milliseconds that have elapsed since the system was started.
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int GetTickCount();

        //imports message box that is defaulted to a single OK button
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type); 
        /// <summary>
        /// A zero window handle gives the box no owner, and type 0 shows a single OK button. The
        /// call blocks until the user closes the box.
        /// </summary>
        public static int ShowMessage(string message) { return MessageBox(new IntPtr(0), message, "<caption>", 0); } 

        // Structure containing received input information.
        internal struct LastInputInfo
        {
            // Retrieves the size of this structure
            internal static readonly int StructSize = Marshal.SizeOf(typeof(LastInputInfo));
            // The size of the structure in bytes.
            [MarshalAs(UnmanagedType.U4)]
            internal int CbSize;
            // Contains the tick count when the last input event was received.
            [MarshalAs(UnmanagedType.U4)]
            internal int TickTime;
        }
    }
}
