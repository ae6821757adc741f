/*
 * P/Invoke declarations for CloseHandle and WTSGetActiveConsoleSessionId in kernel32.dll.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveVia.Common.Tools.PlatformInvoke
{
    public class Kernel32
    {
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(
            IntPtr hSnapshot);

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();
    }
}
