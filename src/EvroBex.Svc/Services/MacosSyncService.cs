using CSharpFunctionalExtensions;
using Serilog;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.ActionQueue;
using EvroBex.Svc.Services.Alerts;
using EvroBex.Svc.Services.ManagedApplication;
using EvroBex.Svc.Services.PingChecker;
using EvroBex.Svc.Services.Splashtop;

namespace EvroBex.Svc.Services;

/// <summary>
///     The periodic jobs by sync size. A larger sync stands for the smaller ones due at the same tick (the engine fires only
///     the largest), so each one also runs the work of the smaller ones: Tiny (1 min) polls the action queue and reports
///     changed Splashtop permissions; Small (15 min) refreshes the instance summary and checks whether the device is still
///     active; Medium (2 h) reads the system again, runs the alerts and restarts the ping checks; Large (6 h, and the forced
///     sync at start) sends the system information with the installed applications, installs the managed antivirus and
///     reports the Splashtop permissions even when unchanged.
/// </summary>
public class MacosSyncService : ISyncService
{
    private readonly Lazy<IActionQueueService> actionQueueService;
    private readonly AlertBase[] alerts;
    private readonly IInstanceSummaryService instanceSummaryService;
    private readonly ILogger logger;
    private readonly IMacosNativeInfoService macosNativeInfoService;
    private readonly IManagedApplicationService managedApplicationService;
    private readonly IPingCheckerService pingCheckerService;
    private readonly ISendingSystemInformationService sendingSystemInformationService;
    private readonly ISplashtopPermissionsService splashtopPermissionsService;
    private readonly IUninstallService uninstallService;
    private DateTime? lastSyncTime;

    public MacosSyncService(ILogger logger, IInstanceSummaryService instanceSummaryService,
        IMacosNativeInfoService macosNativeInfoService, IEnumerable<AlertBase> alerts,
        ISendingSystemInformationService sendingSystemInformationService, IPingCheckerService pingCheckerService,
        IManagedApplicationService managedApplicationService, ISplashtopPermissionsService splashtopPermissionsService,
        IUninstallService uninstallService, Lazy<IActionQueueService> actionQueueService)
    {
        this.logger = logger;
        this.instanceSummaryService = instanceSummaryService;
        this.macosNativeInfoService = macosNativeInfoService;
        this.alerts = alerts.ToArray();
        this.sendingSystemInformationService = sendingSystemInformationService;
        this.pingCheckerService = pingCheckerService;
        this.managedApplicationService = managedApplicationService;
        this.splashtopPermissionsService = splashtopPermissionsService;
        this.uninstallService = uninstallService;
        this.actionQueueService = actionQueueService;
    }

    public async Task LargeSync()
    {
        await MediumSync();
        await ((Func<Task>)sendingSystemInformationService.SendSystemInformation).SafeInvokeAsync("system information");
        await ((Func<Task>)managedApplicationService.InstallIfNotInstalled).SafeInvokeAsync("managed applications");
        await ((Func<Task>)(() => splashtopPermissionsService.SendPermissionsToBackendIfNeeded(force: true))).SafeInvokeAsync("splashtop permissions");
    }

    public async Task MediumSync()
    {
        await SmallSync();
        await ((Func<Task>)(() => macosNativeInfoService.GetNativeInfo(reload: true))).SafeInvokeAsync("native info");
        foreach (var alert in alerts)
            await alert.Invoke();
        await ((Func<Task>)(async () => pingCheckerService.DoChecks((await instanceSummaryService.GetInstanceSummary())?.PingChecks))).SafeInvokeAsync("ping checks");
    }

    public async Task SmallSync()
    {
        await ((Func<Task>)(() => instanceSummaryService.GetInstanceSummary(forceReload: true))).SafeInvokeAsync("instance summary");
        await uninstallService.Invoke();
        await TinySync();
    }

    public async Task TinySync()
    {
        await ((Func<Task>)(() => splashtopPermissionsService.SendPermissionsToBackendIfNeeded())).SafeInvokeAsync("splashtop permissions");
        await ((Func<Task>)(() => actionQueueService.Value.CheckActionQueue())).SafeInvokeAsync("action queue");
    }

    public Result<DateTime> GetLastSyncTime() =>
        lastSyncTime is { } time ? Result.Success(time) : Result.Failure<DateTime>("No sync yet");

    public void SetLastSyncTime(DateTime lastSyncTime)
    {
        logger.Debug("Last sync time {lastSyncTime}", lastSyncTime);
        this.lastSyncTime = lastSyncTime;
    }
}
