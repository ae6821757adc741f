/*
 * P/Invoke declarations for Remote Desktop Services session calls in wtsapi32.dll: listing
 * sessions, querying session information and getting a session user's token.
 */
using System;
using System.Runtime.InteropServices;
using static ZenveVia.Common.Tools.PlatformInvoke.StructsAndConstants;

namespace ZenveVia.Common.Tools.PlatformInvoke
{
    public class Wtsapi32
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(
                IntPtr hServer,
                int reserved,
                int version,
                ref IntPtr ppSessionInfo,
                ref int pCount);

        /// <summary>
        /// Buffers returned by WTSEnumerateSessions and WTSQuerySessionInformation must be released
        /// with this call. A token from WTSQueryUserToken is released with Kernel32.CloseHandle.
        /// </summary>
        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        public static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass,
            out System.IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQueryUserToken(uint sessionId, ref System.IntPtr phToken);
    }
}
