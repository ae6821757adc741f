/*
 * One sampling moment: elapsed ticks plus per-process snapshots keyed by process id.
 */
namespace EvroBex.Core.Services.ResourcesUsage;

public class SystemCpuSnapshot
{
    public long Ticks { get; set; }

    public Dictionary<int, ProcessSnapshot> Processes { get; set; } = new();
}
