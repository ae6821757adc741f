/*
 * Declares reading the current CPU and memory load as integers and listing the top CPU and memory
 * consumers, with count defaulting to 0.
 */
using System.Collections.Generic;

namespace EvroBex.Core.Services.ResourcesUsage
{
    public interface IResourcesUsageService
    {
        int GetCpuLoad();
        int GetMemoryLoad();
        IEnumerable<CpuConsumer> GetTopCpuConsumers(int count = 0);
        IEnumerable<MemoryConsumer> GetTopMemoryConsumers(int count = 0);
    }
}
