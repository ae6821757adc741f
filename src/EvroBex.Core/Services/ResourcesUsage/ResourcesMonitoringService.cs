/*
 * Starts CPU and memory monitoring from the options in the instance summary: it reads the summary,
 * then passes the CPU and memory alert settings to the two jobs' Init methods. Initialization is
 * retried, so the summary service gets time to reach the API or produce a saved copy.
 */
using Serilog;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;

namespace EvroBex.Core.Services.ResourcesUsage;

public class ResourcesMonitoringService : IResourcesMonitoringService
{
    private readonly CpuUsageJob cpuUsageJob;
    private readonly IInstanceSummaryService instanceSummaryService;
    private readonly ILogger logger;
    private readonly MemoryUsageJob memoryUsageJob;

    public ResourcesMonitoringService(ILogger logger, IInstanceSummaryService instanceSummaryService,
        CpuUsageJob cpuUsageJob, MemoryUsageJob memoryUsageJob)
    {
        this.logger = logger;
        this.instanceSummaryService = instanceSummaryService;
        this.cpuUsageJob = cpuUsageJob;
        this.memoryUsageJob = memoryUsageJob;
    }

    public async Task Initialize()
    {
        // Up to 10 attempts, one minute apart, so about nine minutes of waiting at most. After the
        // tenth failure the error is logged and the method returns normally, leaving both jobs
        // uninitialised.
        var attempts = 0;
        while (attempts < 10)
        {
            attempts++;
            try
            {
                await InitializeInternal();
                return;
            }
            catch (Exception ex)
            {
                if (attempts < 10)
                {
                    logger.Warning(ex, "Failed to initialise ResourceMonitoringService");
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
                else
                {
                    logger.Error(ex, "Failed to initialise ResourceMonitoringService");
                }
            }
        }
    }

    private async Task InitializeInternal()
    {
        var instanceSummary = await instanceSummaryService.GetInstanceSummary();
        // A missing option storage counts as a failed attempt, so it is retried like a network
        // error.
        if (instanceSummary?.Device?.BrinefenOptionStorage == null)
            throw new BrinefenException("BrinefenOptionsStorage is empty");
        var cpuAlertOnUsage = instanceSummary.Device.BrinefenOptionStorage.AlertOnCpuUsage;
        // The CPU job is initialised first; if the memory job's Init then throws, the retry calls
        // the CPU job's Init again.
        cpuUsageJob.Init(cpuAlertOnUsage);
        var memoryAlertOnUsage = instanceSummary.Device.BrinefenOptionStorage.AlertOnMemoryUsage;
        memoryUsageJob.Init(memoryAlertOnUsage);
        logger.Information("Initialized ResourceMonitoringService");
    }
}
