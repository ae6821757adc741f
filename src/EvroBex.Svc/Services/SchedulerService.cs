using Serilog;
using Brinefen.Agent.DataModels.Interfaces.SyncEngine;

namespace EvroBex.Svc.Services;

/// <summary>
///     Creates and starts the sync engine: a forced full sync runs first, the periods of the scheduled syncs count from it
/// </summary>
public class SchedulerService : ISchedulerService
{
    private readonly ILogger logger;
    private readonly ISyncService syncService;
    private Brinefen.Agent.Features.SyncEngine.SyncEngine? syncEngine;

    public SchedulerService(ILogger logger, ISyncService syncService)
    {
        this.logger = logger;
        this.syncService = syncService;
    }

    public async Task Initialize()
    {
        logger.Information("Scheduler starting");
        syncEngine = new Brinefen.Agent.Features.SyncEngine.SyncEngine(syncService);
        await syncEngine.InitAsync();
        await ForceFullSync();
        syncService.SetLastSyncTime(DateTime.UtcNow);
        await syncEngine.StartAsync();
    }

    public Task ForceFullSync()
    {
        logger.Information("Forced full sync queued");
        return syncEngine?.QueueSync(SyncKind.ForcedFull) ?? Task.CompletedTask;
    }
}
