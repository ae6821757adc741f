using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;
using EvroBex.Host;
using EvroBex.Host.Models;
using EvroBex.Host.Services;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace EvroBex.Tests;

/// <summary>EvroBex.Host: its Program's container on a temp IEnvironment, launchd through the launchctl stand-in, the backend stand-in.</summary>
public class HostTests : IDisposable, ILogEventSink
{
    private static readonly Lazy<BackendFixture> Backend = new(() => new BackendFixture());
    private static readonly Version HostVersion = new ApplicationInfoTools(Logger.None, FileSystemTools.Default).GetCurrentApplicationVersion();
    private readonly TestEnvironment _env = new();
    private readonly string _state = Directory.CreateTempSubdirectory("launchctl-").FullName;
    private readonly StringBuilder _log = new();
    private readonly List<IHost> _hosts = new();

    public HostTests()
    {
        Environment.SetEnvironmentVariable("LAUNCHCTL_STATE", _state);
        File.SetUnixFileMode(_state, (UnixFileMode)0x3FF); // 1777, as the stand-in makes its state folder
        foreach (var dir in new[] { "/Users", "/Library/LaunchDaemons", "/Library/LaunchAgents" }) // there on a Mac
            Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(_env.SettingsPath, "device.json"), "{\"DeviceUuid\":\"dev-1\"}");
        File.WriteAllText(Path.Combine(_env.SettingsPath, "endpoints.json"), $"{{\"UpdateServerUrl\":\"{Backend.Value.Url}\"}}");
        foreach (var file in Directory.GetFiles(Path.Combine(Backend.Value.Data, "updates")))
            File.Delete(file);
    }

    public void Emit(LogEvent logEvent)
    {
        lock (_log) _log.AppendLine(logEvent.RenderMessage().Replace("\"", "") + " " + logEvent.Exception?.Message);
    }

    private string Log() { lock (_log) return _log.ToString(); }

    public void Dispose()
    {
        foreach (var host in _hosts)
        {
            try { host.StopAsync().Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { /* never started */ }
            host.Dispose();
        }
        foreach (var job in Directory.GetDirectories(_state))
            Shell($"launchctl unload {Path.GetFileName(job)}");
        foreach (var plist in new[] { "LaunchDaemons/com.callator.host.plist", "LaunchAgents/com.callator.host.agent.plist", "LaunchDaemons/com.callator.host.updater.plist" })
            if (File.Exists("/Library/" + plist) && File.ReadAllText("/Library/" + plist).Contains(_env.BrinefenMspRootPath))
                File.Delete("/Library/" + plist);
        if (new FileInfo("/usr/local/bin/brinefen").LinkTarget?.StartsWith(_env.BrinefenMspRootPath) == true)
            File.Delete("/usr/local/bin/brinefen");
        _env.Dispose();
    }

    /// <summary>The host as its Program builds it (registrations of Program.ConfigureServices), on the test's folders.</summary>
    private IHost Host(ApplicationsType type, bool updater = false, string? pkgFile = null)
    {
        var host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(builder =>
            {
                Program.ConfigureServices(new Options { Type = type, Updater = updater, PkgFile = pkgFile }, builder);
                builder.RegisterInstance<IEnvironment>(_env).ExternallyOwned();
                builder.RegisterInstance<ILogger>(new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger()).ExternallyOwned(); // its sink is this test
                builder.RegisterInstance<IIpcSettings>(new PipeSettings(_env.BrinefenMspRootPath));
            })
            .Build();
        _hosts.Add(host);
        return host;
    }

    private record PipeSettings(string Dir) : IIpcSettings
    {
        public string NamedPipeNameFormat => Path.Combine(Dir, "{0}");
    }

    private async Task Until(Func<bool> condition, string what, int seconds = 40)
    {
        for (var sw = Stopwatch.StartNew(); !condition(); await Task.Delay(200))
            if (sw.Elapsed.TotalSeconds > seconds)
                Assert.Fail($"timed out waiting for {what}; log:\n{Log()}");
    }

    private string Runs => Path.Combine(_env.BrinefenMspRootPath, "runs.log");
    private string[] RunLines => File.Exists(Runs) ? File.ReadAllLines(Runs) : [];

    /// <summary>An app's program: a script noting each start in runs.log, then <paramref name="tail"/>.</summary>
    private string Script(string name, string tail) => $"#!/bin/sh\necho {name} $* >> '{Runs}'\n{tail}\n";

    private static string VersionJson(string name, string version) => $"{{\"Name\":\"{name}\",\"Version\":\"{version}\",\"Platform\":\"Macos\"}}";

    private void WriteApplicationsJson(string section, params (string Name, string Args, bool WaitForExit)[] apps) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(_env.HostApplicationPath).FullName, "applications.json"),
            $"{{\"{section}\":[" + string.Join(",", apps.Select(a => $"{{\"Name\":\"{a.Name}\",\"FileName\":\"run.sh\",\"Args\":\"{a.Args}\",\"WaitForExit\":{a.WaitForExit.ToString().ToLower()}}}")) + "]}");

    private static void WriteFiles(string dir, Dictionary<string, string> files)
    {
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            if (!name.Contains('.') || name.EndsWith(".sh"))
                File.SetUnixFileMode(path, (UnixFileMode)0x1ED);
        }
    }

    private void InstallApp(string name, string version, string tail) =>
        WriteFiles(Path.Combine(_env.ApplicationsRootPath, $"{name}-{version}"),
            new() { ["run.sh"] = Script($"{name}-{version}", tail), ["meta/version.json"] = VersionJson(name, version), ["ready"] = "" });

    private static byte[] Zip(Dictionary<string, string> files)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, content) in files)
            {
                using var entry = new StreamWriter(zip.CreateEntry(name).Open());
                entry.Write(content);
            }
        return stream.ToArray();
    }

    private byte[] AppZip(string name, string version, string tail) =>
        Zip(new() { ["run.sh"] = Script($"{name}-{version}", tail), ["meta/version.json"] = VersionJson(name, version) });

    private static string Plist(string label, params string[] args) =>
        $"<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>Label</key><string>{label}</string><key>ProgramArguments</key><array>"
        + string.Concat(args.Select(a => $"<string>{a}</string>")) + "</array></dict></plist>";

    /// <summary>Test-only writer of an Octodiff binary delta: copy of the common prefix of the basis, then the rest as data.</summary>
    private static byte[] Delta(byte[] basis, byte[] target)
    {
        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("OCTODELTA"u8.ToArray());
        writer.Write((byte)1);
        writer.Write("SHA1");
        writer.Write(20);
        writer.Write(SHA1.HashData(target));
        writer.Write(">>>"u8.ToArray());
        var same = 0;
        while (same < basis.Length && same < target.Length && basis[same] == target[same]) same++;
        writer.Write((byte)0x60);
        writer.Write(0L);
        writer.Write((long)same);
        writer.Write((byte)0x80);
        writer.Write((long)(target.Length - same));
        writer.Write(target, same, target.Length - same);
        return stream.ToArray();
    }

    private static void Serve(string file, byte[] content) => File.WriteAllBytes(Path.Combine(Backend.Value.Data, "updates", file), content);

    private static string Shell(string cmd)
    {
        using var process = Process.Start(new ProcessStartInfo("/bin/bash", ["-c", cmd]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Check_PrintsSuccess()
    {
        var output = Shell($"dotnet '{Path.Combine(AppContext.BaseDirectory, "EvroBex.Host.dll")}' --type Check; echo rc=$?");
        Assert.Equal("success\nrc=0\n", output);
    }

    [Fact]
    public async Task Daemon_StartsItsApps_AndRestartsTheOneThatCrashes()
    {
        WriteApplicationsJson("Daemons", ("steady", "--serve", false), ("crashy", "", false));
        InstallApp("steady", "1.0.0", "exec sleep 300");
        InstallApp("crashy", "1.0.0", "exit 3");

        await Host(ApplicationsType.Daemon).StartAsync();

        await Until(() => RunLines.Count(l => l.StartsWith("crashy-1.0.0")) >= 2, "crashy restarted");
        Assert.Equal(["steady-1.0.0 --serve"], RunLines.Where(l => l.StartsWith("steady")));
        Assert.Contains("Application crashy closed unexpectedly: 3. Going to restart it after 10 sec", Log());
    }

    [Fact]
    public async Task OneShotType_EndsTheHostWhenItsAppExits()
    {
        WriteApplicationsJson("DumpLogs", ("logdumper", "--run-once", true));
        InstallApp("logdumper", "1.0.0", "sleep 1");
        var host = Host(ApplicationsType.DumpLogs);

        await host.StartAsync();
        var stopped = host.WaitForShutdownAsync();

        Assert.Same(stopped, await Task.WhenAny(stopped, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.Equal(["logdumper-1.0.0 --run-once"], RunLines);
        Assert.Contains("No running applications left. Going to stop Host", Log());
    }

    [Fact]
    public async Task RestartRequestOnTheHostPipe_RestartsTheApp()
    {
        WriteApplicationsJson("Agents", ("ui", "", false));
        InstallApp("ui", "1.0.0", "exec sleep 300");
        await Host(ApplicationsType.Agent).StartAsync();
        await Until(() => RunLines.Length == 1, "ui started");

        using var client = new NamedPipeClient<DesktopMessageTypes>("com.callator.host.agent", Logger.None, new JsonMessageFactory(), new PipeSettings(_env.BrinefenMspRootPath));
        Assert.True(client.Initialize());
        await client.SendMessage(DesktopMessageTypes.RestartHostApp, new RestartHostAppMessage { AppName = "ui" });

        await Until(() => RunLines.Length == 2, "ui restarted");
        Assert.Contains("Restart app ui detected", Log());

        client.Dispose();
        await Task.Delay(1000); // the host makes its pipe anew
        using var split = new NamedPipeClientStream(".", Path.Combine(_env.BrinefenMspRootPath, "com.callator.host.agent"), PipeDirection.InOut);
        split.Connect(1000); // a restart request whose header comes in two writes
        var content = Encoding.UTF8.GetBytes("{\"AppName\":\"ui\"}");
        byte[] request = [.. Brinefen.Agent.IPC.NamedPipe.Constants.BrinefenMessageSignature, .. Guid.NewGuid().ToByteArray(), 3, 0, 0, 0, .. BitConverter.GetBytes(content.Length), .. content];
        split.Write(request, 0, 10);
        await Task.Delay(300);
        split.Write(request, 10, request.Length - 10);
        await Until(() => RunLines.Length == 3, "ui restarted by the split request");
    }

    [Fact]
    public async Task UpdateCycle_InstallsPreloadedApps_ANewVersionFromAFullArchive_AndOneFromADelta()
    {
        WriteApplicationsJson("Daemons", ("full", "", false), ("delta", "", false), ("preloaded", "", false));
        InstallApp("full", "1.0.0", "exec sleep 300");
        InstallApp("delta", "1.0.0", "exec sleep 300");
        var deltaBasis = AppZip("delta", "1.0.0", "exec sleep 300");
        File.WriteAllBytes(Path.Combine(_env.AppsStorage, "delta.zip"), deltaBasis);
        File.WriteAllBytes(Path.Combine(_env.AppsStorage, "preloaded.zip"), AppZip("preloaded", "1.0.0", "exec sleep 300"));
        Serve("full-1.1.0.zip", AppZip("full", "1.1.0", "exec sleep 300"));
        Serve("delta-1.1.0.zip", [1, 2, 3]); // the full archive is broken: only the delta gives the new version
        Serve("delta-1.0.0-1.1.0.delta", Delta(deltaBasis, AppZip("delta", "1.1.0", "exec sleep 300")));

        await Host(ApplicationsType.Daemon, updater: true).StartAsync();

        await Until(() => File.Exists(Path.Combine(_env.SettingsPath, "versions.json"))
                          && File.ReadAllText(Path.Combine(_env.SettingsPath, "versions.json")).Contains("\"delta\":\"1.1.0\""), "versions.json with the new versions", 60);
        Assert.Contains("\"full\":\"1.1.0\"", File.ReadAllText(Path.Combine(_env.SettingsPath, "versions.json")));
        Assert.Contains("delta applied", Log());
        foreach (var run in new[] { "full-1.0.0", "delta-1.0.0", "preloaded-1.0.0", "full-1.1.0", "delta-1.1.0" })
            Assert.Contains(run, RunLines);
        Assert.Equal(Path.Combine(_env.HostApplicationPath, "scripts", "brinefen.sh"), new FileInfo("/usr/local/bin/brinefen").LinkTarget);
        Assert.Equal(["delta-1.1.0", "full-1.1.0", "preloaded-1.0.0"], Directory.GetDirectories(_env.ApplicationsRootPath).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void DeltaApplier_RefusesAResultWhoseHashDiffersFromTheDelta()
    {
        var delta = Delta("basis"u8.ToArray(), "target"u8.ToArray());
        delta[^1] ^= 1;
        using var output = new MemoryStream();
        Assert.Throws<InvalidDataException>(() => new Octodiff.Core.DeltaApplier().Apply(new MemoryStream("basis"u8.ToArray()),
            new Octodiff.Core.BinaryDeltaReader(new MemoryStream(delta), new Octodiff.Diagnostics.ConsoleProgressReporter()), output));
    }

    private async Task<string> StartUpdaterWithNewerHostListed(string updaterMarker)
    {
        var version = new Version(HostVersion.Major + 1, 0, 0).ToString();
        Serve($"host-{version}.zip", Zip(new()
        {
            ["EvroBex.Host"] = "", ["meta/version.json"] = VersionJson("host", version),
            ["meta/com.callator.host.updater.plist"] = Plist("com.callator.host.updater", "/bin/sh", "-c", $"echo {_env.BrinefenMspRootPath} > '{updaterMarker}'; exec sleep 300"),
        }));
        WriteApplicationsJson("Daemons");
        await Host(ApplicationsType.Daemon, updater: true).StartAsync();
        return version;
    }

    [Fact]
    public async Task NewerHostListed_StartsTheSelfUpdaterJob()
    {
        var marker = Path.Combine(_env.BrinefenMspRootPath, "updater-ran");
        await StartUpdaterWithNewerHostListed(marker);

        await Until(() => File.Exists(marker), "the updater job started by launchd");
        Assert.True(File.Exists(Path.Combine(_env.HostApplicationPath, "selfupdater", "EvroBex.Host")));
        Assert.Contains("\tcom.callator.host.updater", Shell("launchctl list"));
    }

    [Fact]
    public async Task Commands_SendMetricsRunsTheHostsMetricsType_SetIgnoredVersionMakesTheLoopSkipThatHostVersion()
    {
        var metricsSent = Path.Combine(_env.BrinefenMspRootPath, "metrics-sent");
        WriteFiles(_env.HostApplicationPath, new() { ["EvroBex.Host"] = $"#!/bin/sh\nseq 30000\necho \"$*\" > '{metricsSent}'\n" }); // more than a pipe buffer first
        File.SetUnixFileMode(Path.Combine(_env.HostApplicationPath, "EvroBex.Host"), (UnixFileMode)0x1ED);
        var ignored = new Version(HostVersion.Major + 1, 0, 0);
        Host(ApplicationsType.Daemon, updater: true); // its container, to run the commands as the loop does
        var executor = _hosts[0].Services.GetService(typeof(IAgentCommandExecutorService)) as IAgentCommandExecutorService;
        await executor!.ExecuteCommands([new AgentCommand { Id = "c0", Type = AgentCommandType.SendMetrics },
            new AgentCommand { Id = "c1", Type = AgentCommandType.SetIgnoredVersion, Parameters = ignored.ToString() }]);
        Assert.Contains(ignored.ToString(), File.ReadAllText(Path.Combine(_env.SettingsPath, "state.json")));
        await Until(() => File.Exists(metricsSent) && File.ReadAllText(metricsSent) == "--type SendMetrics\n", "the SendMetrics host run to its end");

        var marker = Path.Combine(_env.BrinefenMspRootPath, "updater-ran");
        await StartUpdaterWithNewerHostListed(marker);

        await Until(() => Log().Contains($"Found ignored version {ignored}. Skipping installation"), "the skipped version");
        Assert.False(Directory.Exists(Path.Combine(_env.HostApplicationPath, "selfupdater")));
    }

    [Fact]
    public async Task SelfUpdateRun_ReplacesTheHostFiles_RestartsItsJobs_AndRecoversFromTheBackup()
    {
        var ran = Path.Combine(_env.BrinefenMspRootPath, "host-ran");
        var exe = Path.Combine(_env.HostApplicationPath, "EvroBex.Host");
        Dictionary<string, string> HostFiles(string version) => new()
        {
            ["EvroBex.Host"] = $"#!/bin/sh\necho {version} >> '{ran}'\nexec sleep 300\n", ["meta/version.json"] = VersionJson("host", version),
            ["meta/com.callator.host.plist"] = Plist("com.callator.host", exe), ["meta/com.callator.host.agent.plist"] = Plist("com.callator.host.agent", "/bin/sh", "-c", "exit 0", _env.BrinefenMspRootPath),
            ["endpoints.json"] = $"{{\"UpdateServerUrl\":\"{Backend.Value.Url}\"}}", ["scripts/brinefen.sh"] = "#!/bin/sh\n",
        };
        WriteFiles(_env.HostApplicationPath, HostFiles("1.0.0"));
        var newHost = Path.Combine(_env.BrinefenMspRootPath, "selfupdater");
        WriteFiles(newHost, HostFiles("2.0.0"));
        var service = Host(ApplicationsType.SelfUpdate).Services.GetService(typeof(IHostedService))!;
        Assert.IsType<SelfUpdaterService>(service);
        Task Step(string name, params object?[] args) =>
            (Task)typeof(SelfUpdaterService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, args)!;

        await Step("BackupCurrentVersion");
        Assert.True(File.Exists(Path.Combine(_env.AppsStorage, "host.zip")));
        _ = Step("InstallHostFromPathRunAndWaitForKillFromOutside", newHost, null);
        await Until(() => File.Exists(ran) && File.ReadAllText(ran) == "2.0.0\n", "the new host started by launchd");
        Assert.Contains("2.0.0", File.ReadAllText(Path.Combine(_env.HostApplicationPath, "meta", "version.json")));
        Assert.Matches(@"\d+\t0\tcom.callator.host\n", Shell("launchctl list"));

        _ = Step("Recovery"); // what the run does after the new files failed
        await Until(() => File.ReadAllText(ran) == "2.0.0\n1.0.0\n", "the backed-up host started again");
        Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(_env.HostApplicationPath, "meta", "version.json")));
    }

    [Fact]
    public async Task SelfUpdateRun_RecoveryFromABackupThatCannotBeInstalled_IsLoggedAsFailed()
    {
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(_env.AppsStorage).FullName, "host.zip"),
            Zip(new() { ["EvroBex.Host"] = "", ["meta/version.json"] = VersionJson("host", "1.0.0") })); // without its plists
        var service = Host(ApplicationsType.SelfUpdate).Services.GetService(typeof(IHostedService))!;

        await (Task)typeof(SelfUpdaterService).GetMethod("Recovery", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!;

        Assert.Contains("Failed to recovery host from backup", Log());
        Assert.DoesNotContain("Recovery callator.host completed", Log());
    }

    [Fact]
    public async Task ResourceWatchdog_NamesAManagedAppStartedThroughTheRuntimeByItsDll()
    {
        var runtime = Path.Combine(_env.HostApplicationPath, "syncroclr", "dotnet");
        Directory.CreateDirectory(Path.GetDirectoryName(runtime)!);
        File.CreateSymbolicLink(runtime, Shell("readlink -f \"$(command -v dotnet)\"").Trim());
        var app = Path.Combine(_env.ApplicationsRootPath, "svc-1.0.0");
        TinyApp.Write(app, "svc");
        using var process = Process.Start(runtime, Path.Combine(app, "svc.dll"));
        var monitor = Host(ApplicationsType.Daemon).Services.GetService(typeof(ISelfResourceMonitorService))!;
        var iteration = typeof(SelfResourceMonitorService).GetMethod("LoopIteration", BindingFlags.NonPublic | BindingFlags.Instance)!;

        try
        {
            await Until(() => iteration.Invoke(monitor, null) == null && Log().Contains($"PID: {process.Id}, "), "the app in the CPU usage");
        }
        finally
        {
            process.Kill();
        }
        Assert.Matches($@"PID: {process.Id}, CPU: [\d.,]+%, App: svc\.dll\s", Log());
    }

    [Fact]
    public async Task ProcessTools_ReportAFailedStart_StopAJobWithoutPlistByItsPid_ReadItsExitStatus_AndStartNoneWithoutPlist()
    {
        var tools = MacOsProcessTools.Default;
        await Assert.ThrowsAsync<Win32Exception>(() => Task.Run(() => tools.CreateProcessAndGetResultAndOutputAsync("true", "/no/such/dir")).WaitAsync(TimeSpan.FromSeconds(10)));

        var plist = Path.Combine(_env.BrinefenMspRootPath, "com.evrobex.test.plist"); // loaded from outside the folders searched
        File.WriteAllText(plist, Plist("com.evrobex.test", "/bin/sleep", "300"));
        Shell($"launchctl load '{plist}'");

        Assert.True(tools.EnsureServiceStopped("com.evrobex.test"));
        File.WriteAllText(Path.Combine(_state, "com.evrobex.test", "status"), "-15"); // launchd's status of a job ended by SIGTERM (the stand-in keeps 0)
        var stopped = tools.GetServices().Single(s => s.Name == "com.evrobex.test");
        Assert.Null(stopped.PID);
        Assert.Equal(-15, stopped.Status);
        Assert.False(tools.EnsureServiceStarted("com.evrobex.test"));
    }

    [Fact]
    public async Task FileSystemTools_DeleteDirectory_RetriesWhileAnAppStillWritesIntoItsSubfolder()
    {
        var app = Path.Combine(_env.ApplicationsRootPath, "demo");
        var logs = Directory.CreateDirectory(Path.Combine(app, "logs")).FullName;
        var until = DateTime.UtcNow.AddMilliseconds(200);
        var writer = Task.Run(() =>
        {
            for (var i = 0; DateTime.UtcNow < until; i++)
                try { File.WriteAllText(Path.Combine(logs, $"{i}.log"), "line"); }
                catch (DirectoryNotFoundException) { return; }
        });
        while (Directory.GetFiles(logs).Length < 10 && !writer.IsCompleted)
            await Task.Delay(1);

        FileSystemTools.Default.DeleteDirectory(app);

        Assert.False(Directory.Exists(app));
        await writer;
    }

    [Fact]
    public async Task SetupDevice_WritesSetupDataFromThePackageName()
    {
        var key = SimpleBase.Base32.Rfc4648.Encode(Encoding.ASCII.GetBytes("shop-key|12|34"), false);
        var host = Host(ApplicationsType.SetupDevice, pkgFile: $"/tmp/BrinefenMSP[[{key}]].pkg");

        await host.StartAsync();
        await host.WaitForShutdownAsync();

        var setupData = File.ReadAllText(Path.Combine(_env.SettingsPath, "setupdata.json"));
        Assert.Contains("\"ShopKey\":\"shop-key\"", setupData);
        Assert.Contains("\"PolicyId\":34", setupData);
        Assert.Contains("\"CustomerId\":12", setupData);
    }
}
