/*
 * Runtime state for one watched resource: its last CPU and memory percentages and one
 * DetectionState per DetectionType.
 */
using System.Collections.Concurrent;
using Brinefen.Contracts.Models.ResourceMonitoring;

namespace EvroBex.Contracts.Models.ResourceMonitoring
{
    public class ResourceState
    {
        public ResourceState(string resourceName, bool shouldKillOrRestart)
        {
            ResourceName         = resourceName;
            ShouldKillOrRestart  = shouldKillOrRestart;
        }

        /// <summary>
        /// Created once per instance and never replaced, so concurrent callers share the same
        /// dictionary and each entry update goes through its thread-safe operations.
        /// </summary>
        public ConcurrentDictionary<DetectionType, DetectionState> DetectionStates { get; } =
            new ConcurrentDictionary<DetectionType, DetectionState>();

        public double LastCpuPercent { get; set; }

        public double LastMemoryPercent { get; set; }

        public string ResourceName { get; set; }

        public bool ShouldKillOrRestart { get; set; }
    }
}
