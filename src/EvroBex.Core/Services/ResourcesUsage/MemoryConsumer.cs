namespace EvroBex.Core.Services.ResourcesUsage;

/// <summary>
/// MemoryInUse is treated as bytes and printed in whole megabytes.
/// </summary>
public class MemoryConsumer : IResourceConsumer
{
    public long MemoryInUse { get; set; }

    public string Path { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
