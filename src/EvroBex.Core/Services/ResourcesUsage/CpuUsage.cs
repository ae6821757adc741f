/*
 * Sequential-layout tick counters for CPU usage, fit for native interop marshalling.
 */
using System.Runtime.InteropServices;

namespace EvroBex.Core.Services.ResourcesUsage
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct CpuUsage
    {
        public long TotalTicks;
        public long InUseTicks;
        public long IdleTicks;
    }
}
