/*
 * Sequential-layout pair of total and free memory, for native interop.
 */
using System.Runtime.InteropServices;

namespace EvroBex.Core.Services.ResourcesUsage
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryUsage
    {
        public long TotalMemory;
        public long FreeMemory;
    }
}
