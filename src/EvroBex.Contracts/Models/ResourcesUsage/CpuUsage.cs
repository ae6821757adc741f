/*
 * Mutable struct holding 64-bit CPU tick counters: total, in use and idle.
 */
namespace EvroBex.Contracts.Models.ResourcesUsage
{
    public struct CpuUsage
    {
        public long TotalTicks;
        public long InUseTicks;
        public long IdleTicks;
    }
}
