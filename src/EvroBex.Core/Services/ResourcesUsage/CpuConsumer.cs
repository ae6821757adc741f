/*
 * Holds one process's CPU rate, path, id and name for reports.
 */
namespace EvroBex.Core.Services.ResourcesUsage;

public class CpuConsumer : IResourceConsumer
{
    public decimal CpuRate { get; set; }

    public string Path { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
