/*
 * Provides the CPU load reading and the triggered action for the resource-usage job base class.
 * When a trigger fires, it builds alert text from the trigger's percent threshold, period and last
 * value plus the five top CPU consumers, and sends it through the backend API under the job name.
 */
using System.Text;
using Serilog;
using EvroBex.Tools;

namespace EvroBex.Core.Services.ResourcesUsage;

public class CpuUsageJob : ResourceUsageJobBase
{
    private readonly IResourcesUsageService resourcesUsageService;
    private readonly IBackendApi backendApi;
    private readonly ILogger logger;
    protected override string Name => "CPU Monitoring";

    public CpuUsageJob(IResourcesUsageService resourcesUsageService, IBackendApi backendApi, ILogger logger) : base(
        logger)
    {
        this.resourcesUsageService = resourcesUsageService;
        this.backendApi = backendApi;
        this.logger = logger;
    }

    /// <summary>
    /// Each row is right-aligned: rate 12.345 and id 4321 give " 12.35% | ID:   4321 | name".
    /// </summary>
    private string GetTop5CpuConsumers()
    {
        var lines = new StringBuilder("Top consumers:");
        foreach (var consumer in resourcesUsageService.GetTopCpuConsumers(5))
        {
            lines.Append("\n");
            lines.Append(string.Format("{0,6:F2}%", consumer.CpuRate));
            lines.Append(string.Format(" | ID: {0,6}", consumer.Id));
            lines.Append(" | " + consumer.Name);
        }

        return lines.ToString();
    }

    /// <summary>
    /// Returns an int load, while the alert text formats the trigger's last value with two
    /// decimals.
    /// </summary>
    protected override int GetResult() => resourcesUsageService.GetCpuLoad();

    protected override void ActionOnTriggered(ResourceUsageWatcherTrigger trigger)
    {
        logger.Information("Sending CPU alert, trigger={trigger}", trigger);
        var humanReadablePeriod =
            TimeSpan.FromSeconds(trigger.Properties.PeriodInSec).ToHumanReadableString();
        var text = $"Alert when CPU usage is over {trigger.Properties.Percent}% for {humanReadablePeriod}\n\n" +
                   $"Current CPU Usage: {trigger.LastValue:F2}%\n{GetTop5CpuConsumers()}";
        backendApi.SendRmmAlert(Name, text);
    }
}
