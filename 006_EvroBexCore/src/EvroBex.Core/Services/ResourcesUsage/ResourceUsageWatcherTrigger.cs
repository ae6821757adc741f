namespace EvroBex.Core.Services.ResourcesUsage;

public class ResourceUsageWatcherTrigger
{
    public AlertOnUsage Properties { get; set; }

    public int LastValue { get; set; }

    public int AverageValue { get; set; }
}
