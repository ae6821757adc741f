/*
 * Four detection conditions, valued 0 to 3 by declaration order, so reordering changes the
 * numbers.
 */
namespace Brinefen.Contracts.Models.ResourceMonitoring
{
    public enum DetectionType
    {
        CpuThreshold,
        MemoryThreshold,
        NotRunning,
        Running,
    }
}
