namespace EvroBex.Core.Services.ResourcesUsage;

/// <summary>
/// Plain data holder. Id, Name and Path mirror the consumer classes.
/// </summary>
public class ProcessSnapshot
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Path { get; set; }

    public long TotalProcessorTicks { get; set; }
}
