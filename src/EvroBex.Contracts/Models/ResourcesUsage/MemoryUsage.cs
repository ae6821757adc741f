/*
 * Mutable struct pairing total and free memory counts as 64-bit integers.
 */
namespace EvroBex.Contracts.Models.ResourcesUsage
{
    public struct MemoryUsage
    {
        public long TotalMemory;
        public long FreeMemory;
    }
}
