/*
 * Provides the memory load reading and the triggered action for the resource-usage job base class.
 * When a trigger fires, it builds alert text from the trigger's percent threshold, period and last
 * value plus the five processes using the most memory, and sends it through the backend API under
 * the job name.
 */
using System.Text;
using Serilog;
using EvroBex.Tools;

namespace EvroBex.Core.Services.ResourcesUsage;

public class MemoryUsageJob : ResourceUsageJobBase
{
    private readonly IResourcesUsageService resourcesUsageService;
    private readonly IBackendApi backendApi;
    private readonly ILogger logger;
    protected override string Name => "RAM Monitoring";

    public MemoryUsageJob(IResourcesUsageService resourcesUsageService, IBackendApi backendApi, ILogger logger) : base(
        logger)
    {
        this.resourcesUsageService = resourcesUsageService;
        this.backendApi = backendApi;
        this.logger = logger;
    }

    private string GetTop5MemoryConsumers()
    {
        var lines = new StringBuilder("Top consumers:");
        foreach (var consumer in resourcesUsageService.GetTopMemoryConsumers(5))
        {
            lines.Append("\n");
            // Shifting right by 20 turns bytes into whole megabytes, rounding down: 3221225472
            // bytes gives 3072 MB, and 1572863 bytes gives 1 MB.
            lines.Append(string.Format("{0,10} MB", consumer.MemoryInUse >> 20));
            lines.Append(string.Format(" | ID: {0,6}", consumer.Id));
            lines.Append(" | " + consumer.Name);
        }

        return lines.ToString();
    }

    protected override int GetResult() => resourcesUsageService.GetMemoryLoad();

    protected override void ActionOnTriggered(ResourceUsageWatcherTrigger trigger)
    {
        // The @ operator makes Serilog log the trigger's properties as a structure instead of its
        // string form.
        logger.Information("Sending Memory alert, trigger={@trigger}", trigger);
        var humanReadablePeriod =
            TimeSpan.FromSeconds(trigger.Properties.PeriodInSec).ToHumanReadableString();
        var text = $"Alert when RAM usage is over {trigger.Properties.Percent}% for {humanReadablePeriod}\n\n" +
                   $"Current RAM Usage: {trigger.LastValue:F2}%\n\n{GetTop5MemoryConsumers()}";
        backendApi.SendRmmAlert(Name, text);
    }
}
