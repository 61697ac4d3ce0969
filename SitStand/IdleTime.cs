/*
 * Reports when the user last pressed a key or moved the mouse, as a local DateTime, or null when
 * the Win32 query fails. GetLastInputInfo gives the system tick count at the last input.
 * GetTickCount gives the current tick count. Their difference is the offset back from now.
 */
using System;
using System.Runtime.InteropServices;

namespace SitStand
{
    public class IdleTime : IIdleTime
    {
        // Struct we'll need to pass to the function
        struct tagLASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// Contains the time of the last input.
        /// </summary>
        /// <param name="lastInputInfo">receives last input information</param>
        /// <returns>true for success otherwise false</returns>
        [DllImport("User32.dll", EntryPoint = "GetLastInputInfo", SetLastError = true)]
        static extern bool DllGetLastInputInfo(ref tagLASTINPUTINFO lastInputInfo);

        /// <summary>
        /// The GetTickCount function retrieves the number of milliseconds that 
        /// have elapsed since the system was started, up to 49.7 days.
        /// </summary>
        /// <returns></returns>
        [DllImport("Kernel32.dll", EntryPoint = "GetTickCount", SetLastError = true)]
        static extern uint DllGetTickCount();

        public DateTime? GetLastInputInfo()
        {
            var lastInputInfo = new tagLASTINPUTINFO();
            // GetLastInputInfo requires cbSize to hold the structure size before the call, and
            // fails if it is left at zero.
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(typeof(tagLASTINPUTINFO));

            if (DllGetLastInputInfo(ref lastInputInfo))
            {
                long systemMs = DllGetTickCount();
                // Both tick counts are widened to long so the subtraction can go negative instead
                // of wrapping as uint. For example, dwTime 1,000,000 and a tick count of 1,005,000
                // give -5000 ms, so the input was five seconds ago.
                return DateTime.Now.AddMilliseconds(lastInputInfo.dwTime - systemMs);
            }

            // Null tells the caller that no last-input time could be read.
            return null;
        }
    }
}
