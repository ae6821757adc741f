using System.Formats.Tar;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Autofac;
using Brinefen.Agent.Features.SyncEngine;
using EvroBex.Contracts.Models;
using EvroBex.Core.DesktopMessaging;
using EvroBex.Core.Services;
using EvroBex.Core.Services.ResourcesUsage;
using EvroBex.Svc.Services;
using EvroBex.Svc.Services.ActionQueue;
using EvroBex.Svc.Services.Alerts;
using EvroBex.Svc.Services.ManagedApplication;
using EvroBex.Svc.Services.PingChecker;
using EvroBex.Svc.Services.Splashtop;
using EvroBex.Svc.Services.SystemState;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ZenveVia.Common.Tools;

namespace EvroBex.Tests;

/// <summary>
///     The service's periodic work (alerts, system information, resource monitoring, ping checks, managed antivirus,
///     uninstall check, scheduler) joined as HostedService registers it, on the macOS command stand-ins of stubs/bin:
///     system_profiler's sections are set through $SYSTEM_PROFILER_DATA, the installed bundles live under $MACOS_ROOT.
/// </summary>
public sealed class SvcFeaturesTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("evrobex-macos-").FullName;

    public SvcFeaturesTests()
    {
        Environment.SetEnvironmentVariable("SYSTEM_PROFILER_DATA", Path.Combine(_data, "profiler"));
        Environment.SetEnvironmentVariable("MACOS_ROOT", Path.Combine(_data, "root"));
        Directory.CreateDirectory(Path.Combine(_data, "profiler"));
        Directory.CreateDirectory(Path.Combine(_data, "root", "Applications", "Safari.app")); // a Mac has applications
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SYSTEM_PROFILER_DATA", null);
        Environment.SetEnvironmentVariable("MACOS_ROOT", null);
        Directory.Delete(_data, true);
    }

    private static void Register(ContainerBuilder builder)
    {
        builder.RegisterType<MacosNativeLib>().As<IMacosNativeLib>().SingleInstance();
        builder.RegisterType<MacosAntivirusService>().As<IAntivirusService>().SingleInstance();
        builder.RegisterType<MacosNativeInfoService>().As<IMacosNativeInfoService>().SingleInstance();
        builder.RegisterType<MacosSystemInformationService>().As<ISystemInformationService>().SingleInstance();
        builder.RegisterType<InstalledApplicationsService>().As<IInstalledApplicationsService>().SingleInstance();
        builder.RegisterType<FirewallAlert>().As<AlertBase>().SingleInstance();
        builder.RegisterType<AntivirusAlert>().As<AlertBase>().SingleInstance();
        builder.RegisterType<LowDiskSpaceAlert>().As<AlertBase>().SingleInstance();
        builder.RegisterType<SmartFailureAlert>().As<AlertBase>().SingleInstance();
        builder.RegisterType<MacosSyncService>().As<ISyncService>().SingleInstance();
        builder.RegisterType<SchedulerService>().As<ISchedulerService>().SingleInstance();
        builder.RegisterType<ResourcesUsageService>().As<IResourcesUsageService>().SingleInstance();
        builder.RegisterType<CpuUsageJob>().As<CpuUsageJob>().SingleInstance();
        builder.RegisterType<MemoryUsageJob>().As<MemoryUsageJob>().SingleInstance();
        builder.RegisterType<ResourcesMonitoringService>().As<IResourcesMonitoringService>().SingleInstance();
        builder.RegisterType<SendingSystemInformationService>().As<ISendingSystemInformationService>().SingleInstance();
        builder.RegisterType<Ping>().As<IPing>();
        builder.RegisterType<PingCheckerService>().As<IPingCheckerService>().SingleInstance();
        builder.RegisterType<AlertDesktopMessageHandler>().As<IDesktopMessageHandler>();
        builder.RegisterType<ManagedBitDefender>().As<IManagedBitDefender>().SingleInstance();
        builder.RegisterType<ManagedWebRoot>().As<IManagedWebRoot>().SingleInstance();
        builder.RegisterType<ManagedApplicationService>().As<IManagedApplicationService>().SingleInstance();
        builder.RegisterType<SplashtopInstallerService>().As<ISplashtopInstallerService>().SingleInstance();
        builder.RegisterType<SplashtopPermissionsService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<NoActionQueue>().As<IActionQueueService>().SingleInstance(); // written in [Svc-4]
    }

    private static async Task<IContainer> Start(BackendFixture backend, TestEnvironment env, ILogger logger = null)
    {
        var container = new SvcTests().Build(env, more: b =>
        {
            Register(b);
            if (logger != null)
                b.RegisterInstance(logger).As<ILogger>();
        });
        await container.Resolve<IBackendApi>().Initialize().WaitAsync(TimeSpan.FromSeconds(30));
        container.Resolve<IAlertStorage>().Initialize();
        return container;
    }

    private static void Summary(BackendFixture backend, Action<JsonObject> change)
    {
        var file = Path.Combine(backend.Data, "sync_device.json");
        var summary = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        change(summary);
        File.WriteAllText(file, summary.ToJsonString());
    }

    private void Profiler(string dataType, string items) => File.WriteAllText(Path.Combine(_data, "profiler", dataType + ".json"), items);

    private static async Task<JsonObject> WaitFor(BackendFixture backend, string path, Func<JsonObject, bool> match, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10; i++, await Task.Delay(100))
            if (backend.Requests(path).FirstOrDefault(match) is { } request)
                return request;
        throw new TimeoutException($"no request to {path}");
    }

    private const string Bitdefender = """[{"_name": "EndpointSecurityforMac", "signed_by": ["Developer ID Application: Bitdefender SRL (GUNFMW623Y)"]}]""";

    private static string Volume(long free, string smart = "Verified") =>
        $$$"""[{"_name": "Macintosh HD", "mount_point": "/", "writable": "yes", "size_in_bytes": 100000000000, "free_space_in_bytes": {{{free}}}, "physical_drive": {"device_name": "APPLE SSD", "smart_status": "{{{smart}}}"}}]""";

    [Theory]
    [InlineData("firewall_trigger", "SPFirewallDataType", """[{"spfirewall_globalstate": "spfirewall_globalstate_allow_all"}]""", """[{"spfirewall_globalstate": "spfirewall_globalstate_limit_connections"}]""")]
    [InlineData("no_av_trigger", "SPApplicationsDataType", "[]", Bitdefender)]
    [InlineData("low_hd_space_trigger", "SPStorageDataType", "[5000000000]", "[50000000000]")]
    [InlineData("smart_failure_trigger", "SPStorageDataType", "Failing", "Verified")]
    public async Task Alert_OpensOnTheBackendWhileItsConditionHolds_AndClearsWhenItStops(string name, string dataType, string on, string off)
    {
        using var backend = new BackendFixture(https: true);
        using var env = SvcTests.NewDevice(backend);
        using var container = await Start(backend, env);
        var sync = container.Resolve<ISyncService>();
        var systemState = container.Resolve<ISystemStateService>();
        var pushed = 0;
        systemState.Initialize();
        systemState.StateChanged += (_, _) => pushed++;
        string Data(string value) => value.StartsWith("[5") ? Volume(long.Parse(value[1..^1])) : value is "Failing" or "Verified" ? Volume(50000000000, value) : value;

        Profiler(dataType, Data(on));
        await sync.MediumSync(); // the sync that runs the alerts
        var opened = await WaitFor(backend, "/device_api/alert", r => r["body"]!["category"]!.ToString() == name);
        Profiler(dataType, Data(off));
        await sync.MediumSync();

        Assert.Equal("dev-1", opened["body"]!["device_uuid"]!.ToString());
        var cleared = backend.Requests("/api/device_api/clear_alert").Single(r => r["body"]!["category"]!.ToString() == name);
        Assert.Equal("https", cleared["scheme"]!.ToString()); // the direct API
        Assert.False(systemState.GetSystemState().State.Alerts.Single(a => a.Name == name).IsActive);
        Assert.True(pushed >= 8); // the state goes to the UI on every stored alert
        Assert.Contains(name, File.ReadAllText(Path.Combine(env.SettingsPath, "alerts.json"))); // kept over a restart
    }

    [Fact]
    public async Task SystemInformation_IsSentWithThisMachinesCpuMemoryAndDisks()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        using var container = await Start(backend, env);

        await container.Resolve<ISendingSystemInformationService>().SendSystemInformation();

        var body = backend.Requests("/device_api/device").Single(r => r["method"]!.ToString() == "PUT")["body"]!;
        var info = body["information"]!;
        Assert.Equal("dev-1", body["uuid"]!.ToString());
        var cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim();
        if (cpu != null)
            Assert.Equal(cpu, info["cpu"]![0]!["name"]!.ToString());
        var memTotalGb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1048576.0;
        Assert.InRange((int)info["ram_gb"]!, memTotalGb - 1, memTotalGb + 1);
        var root = new DriveInfo("/");
        Assert.Equal((root.TotalSize >> 30).ToString(), info["system_partition"]!["size_gb"]!.ToString());
        Assert.Contains($"{root.TotalSize >> 30} GB", info["hdd"]!.AsArray().Select(h => h!["size"]!.ToString()));
        Assert.Equal(Environment.MachineName, info["general"]!["hostname"]!.ToString());
        Assert.DoesNotContain("1601", info["install_dates"]!["os_install"]!.ToString());
    }

    [Fact]
    public async Task CpuMonitoring_SendsAnRmmAlert_WhenTheAverageIsOverTheSummarysThreshold()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        Summary(backend, s => s["device"]!["brinefen_options"]!["alert_on_cpu_usage"] = new JsonObject { ["time"] = 2, ["percent"] = 1 });
        using var container = await Start(backend, env);
        using var spin = new CancellationTokenSource();
        var spinner = Task.Run(() => { while (!spin.IsCancellationRequested) { } });
        Assert.Empty(container.Resolve<IResourcesUsageService>().GetTopCpuConsumers(5)); // one CPU reading yet: nothing to compare

        await container.Resolve<IResourcesMonitoringService>().Initialize();
        var alert = await WaitFor(backend, "/device_api/rmm_alert", r => r["body"]!["trigger"]!.ToString() == "CPU Monitoring");
        spin.Cancel();
        container.Resolve<CpuUsageJob>().Init(null); // stops the timers
        container.Resolve<MemoryUsageJob>().Init(null);

        Assert.Contains("Alert when CPU usage is over 1% for", alert["body"]!["description"]!.ToString());
        Assert.Contains("Top consumers:\n", alert["body"]!["description"]!.ToString());
    }

    [Fact]
    public async Task PingCheck_OfTheSummary_AgainstAClosedPort_RaisesItsAlert()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Summary(backend, s => s["system_checks"] = JsonNode.Parse(
            $$"""[{"name": "intranet", "check_type": "http", "remote_host": "127.0.0.1:{{port}}", "schedule_value": 1, "re_arm_after": 5184000}]"""));
        var log = new LogLines();
        using var container = await Start(backend, env, new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());
        var checks = container.Resolve<IPingCheckerService>();
        var pingChecks = (await container.Resolve<IInstanceSummaryService>().GetInstanceSummary()).PingChecks;

        checks.DoChecks(pingChecks);
        var alert = await WaitFor(backend, "/device_api/rmm_alert", r => r["body"]!["trigger"]!.ToString() == "system_check_trigger");
        await Task.Delay(500); // a re-arm of 60 days is longer than a delay may be: that check has ended
        checks.DoChecks(pingChecks); // as the next medium sync does: the check runs again
        await WaitFor(backend, "/device_api/rmm_alert", r => (int)r["seq"]! > (int)alert["seq"]!);
        checks.DoChecks([]);

        Assert.Equal("Alarm for trigger `intranet`", alert["body"]!["description"]!.ToString());
        Assert.Contains("[\"intranet\"] AlarmInvoked. Waiting for 5184000 sec.", log);
        Assert.Equal(2, backend.Requests("/device_api/rmm_alert").Count);
    }

    [Fact]
    public async Task Scheduler_RunsAForcedFullSyncAtStart_ThatSendsTheSystemInformation()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        using var container = await Start(backend, env);

        await container.Resolve<ISchedulerService>().Initialize();
        var sent = await WaitFor(backend, "/device_api/device", r => r["method"]!.ToString() == "PUT", 60);

        Assert.Equal("dev-1", sent["body"]!["uuid"]!.ToString());
        Assert.Equal(4, container.Resolve<IAlertStorage>().GetAllAlerts().Length); // a full sync runs the alerts too
    }

    [Fact]
    public async Task SleepAwareTimer_ACallbackLongerThanThePollingPeriod_IsNotRunAgainBeforeItEnds()
    {
        int running = 0, overlaps = 0;
        using (SleepAwareTimer.New().Add(0, TimeSpan.FromMilliseconds(100), () =>
               {
                   if (Interlocked.Increment(ref running) > 1)
                       Interlocked.Increment(ref overlaps);
                   Thread.Sleep(300);
                   Interlocked.Decrement(ref running);
               }).Create(TimeSpan.FromMilliseconds(100)))
            await Task.Delay(1000);

        Assert.Equal(0, overlaps);
    }

    [Fact]
    public async Task Bitdefender_IsInstalledWhenTheSummaryEnablesIt_AndTheInstallCompletedEventIsSent()
    {
        using var backend = new BackendFixture(https: true);
        using var env = SvcTests.NewDevice(backend);
        // the disk image (a tar here, see stubs/bin/hdiutil) holds the package (a tar of the files it installs)
        var app = Path.Combine(_data, "pkg", "Applications", "Endpoint Security for Mac.app", "Contents");
        Directory.CreateDirectory(Path.Combine(app, "_CodeSignature"));
        File.WriteAllText(Path.Combine(app, "Info.plist"), "<plist><dict><key>CFBundleName</key><string>EndpointSecurityforMac</string></dict></plist>");
        File.WriteAllText(Path.Combine(app, "_CodeSignature", "signed_by"), "Developer ID Application: Bitdefender SRL (GUNFMW623Y)\nApple Root CA\n");
        Directory.CreateDirectory(Path.Combine(_data, "dmg"));
        TarFile.CreateFromDirectory(Path.Combine(_data, "pkg"), Path.Combine(_data, "dmg", "antivirus_for_mac.pkg"), false);
        Directory.CreateDirectory(Path.Combine(backend.Data, "files", "bd"));
        TarFile.CreateFromDirectory(Path.Combine(_data, "dmg"), Path.Combine(backend.Data, "files", "bd", "bitdefender.dmg"), false);
        Summary(backend, s =>
        {
            s["device"]!["brinefen_options"]!["bitdefender_enabled"] = true;
            s["device"]!["brinefen_options"]!["bitdefender_installer_url_mac"] = $"{backend.Url}/files/bd/bitdefender.dmg";
        });
        using var container = await Start(backend, env);

        await container.Resolve<IManagedApplicationService>().InstallIfNotInstalled(); // waits a minute after installing

        var completed = backend.Requests("/api/brinefen_device/bitdefender_events/install_completed").Single();
        Assert.Equal("dev-1", completed["query"]!["uuid"]!.ToString());
        Assert.True(File.Exists(Path.Combine(env.DownloadPath, "bitdefender.dmg")));
        Assert.Equal("Bitdefender", (await container.Resolve<IAntivirusService>().GetInstalledAntiviruses()).Single().Name);
    }

    [Fact]
    public async Task Bitdefender_WhoseInstallerCannotBeDownloaded_LogsTheDownloadsError()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        Summary(backend, s =>
        {
            s["device"]!["brinefen_options"]!["bitdefender_enabled"] = true;
            s["device"]!["brinefen_options"]!["bitdefender_installer_url_mac"] = $"{backend.Url}/files/bd/missing.dmg";
        });
        var log = new LogLines();
        using var container = await Start(backend, env, new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());

        await container.Resolve<IManagedApplicationService>().InstallIfNotInstalled();

        Assert.Contains(log, l => l.StartsWith("Managed app [Bitdefender] - error during installation: Call failed with status code 404"));
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task Webroot_WhoseInstallerFails_IsReportedAsAFailedInstall()
    {
        using var backend = new BackendFixture(https: true);
        using var env = SvcTests.NewDevice(backend);
        // the disk image (a tar here, see stubs/bin/hdiutil), already downloaded, holds the installer: it refuses the key
        var installer = Path.Combine(_data, "dmg", "Webroot SecureAnywhere.app", "Contents", "MacOS", "Installer");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        File.WriteAllText(installer, "#!/bin/sh\necho 'Installer: invalid keycode' >&2\nexit 1\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        TarFile.CreateFromDirectory(Path.Combine(_data, "dmg"), Path.Combine(env.DownloadPath, "WSAMACSME.dmg"), false);
        Summary(backend, s =>
        {
            s["device"]!["brinefen_options"]!["webroot_enabled"] = true;
            s["device"]!["brinefen_options"]!["webroot_key"] = "KEY-1";
        });
        var log = new LogLines();
        setenv("MACOS_VERSION", "14.5", 1); // the native stand-in's macOS version: Webroot's installer of Catalina and later
        try
        {
            using var container = await Start(backend, env, new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());
            await container.Resolve<IManagedApplicationService>().InstallIfNotInstalled();
        }
        finally
        {
            setenv("MACOS_VERSION", "", 1);
        }

        Assert.Contains("Managed app [Webroot] - installation failed", log);
        Assert.DoesNotContain("Managed app [Webroot] - installed successfully", log);
    }

    private class LogLines : List<string>, ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            lock (this)
                Add(logEvent.Exception == null ? logEvent.RenderMessage() : $"{logEvent.RenderMessage()}: {logEvent.Exception.Message}");
        }
    }

    [Fact]
    public async Task CheckActive_AnsweringInactive_StartsTheUninstallerJobThroughLaunchctl()
    {
        using var backend = new BackendFixture();
        using var env = SvcTests.NewDevice(backend);
        File.WriteAllText(Path.Combine(backend.Data, "check_active.json"), """{"active": false}""");
        var marker = Path.Combine(_data, "uninstalled");
        var meta = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(UninstallService).Assembly.Location)!, "..", "meta"));
        Directory.CreateDirectory(meta);
        File.WriteAllText(Path.Combine(meta, "com.syncromsp.uninstaller.plist"), $"""
            <plist version="1.0"><dict><key>Label</key><string>com.syncromsp.uninstaller</string><key>ProgramArguments</key>
            <array><string>/bin/sh</string><string>-c</string><string>echo uninstalled > {marker}</string></array></dict></plist>
            """);
        const string daemon = "/Library/LaunchDaemons/com.syncromsp.uninstaller.plist";
        Directory.CreateDirectory("/Library/LaunchDaemons");
        Environment.SetEnvironmentVariable("LAUNCHCTL_STATE", Path.Combine(_data, "launchctl"));
        // Debug builds never uninstall themselves (DebugHelper.IsDebug); this test lifts that for the release path
        var debug = DebugHelper.IsDebug;
        Unsafe.AsRef(in DebugHelper.IsDebug) = false;
        try
        {
            using var container = await Start(backend, env);

            _ = container.Resolve<ISyncService>().SmallSync(); // the uninstall waits 5 minutes for the uninstaller to end it
            for (var i = 0; i < 300 && !File.Exists(marker); i++)
                await Task.Delay(100);

            Assert.True(File.Exists(marker));
            Assert.Contains("com.syncromsp.uninstaller", File.ReadAllText(daemon));
        }
        finally
        {
            Unsafe.AsRef(in DebugHelper.IsDebug) = debug;
            File.Delete(daemon);
            Environment.SetEnvironmentVariable("LAUNCHCTL_STATE", null);
        }
    }

    private class NoActionQueue : IActionQueueService
    {
        public Task CheckActionQueue() => Task.CompletedTask;
    }
}
