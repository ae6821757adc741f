using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using CommandLine;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.Communication;
using EvroBex.Core.Communication.Json;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;

namespace EvroBex.Tests;

/// <summary>
/// EvroBex.ServicingStack.Host, EvroBex.Svc.Host and EvroBex.LogDumper.Host with their services joined as
/// their Programs join them. The hosts look for applications.json and app-&lt;version&gt; beside the library, i.e. here
/// in the test output folder; these are removed after each test.
/// </summary>
public sealed class LegacyHostsTests : IDisposable
{
    private static readonly string HostPath = Path.GetDirectoryName(typeof(ApplicationsService).Assembly.Location);
    private readonly TestEnvironment _env = new();

    public void Dispose()
    {
        File.Delete(Path.Combine(HostPath, "applications.json"));
        foreach (var dir in Directory.GetDirectories(HostPath, "app-*"))
            Directory.Delete(dir, true);
        _env.Dispose();
    }

    private static string Install(string version, bool ready, params string[] apps)
    {
        var folder = Path.Combine(HostPath, "app-" + version);
        foreach (var app in apps)
            TinyApp.Write(folder, app);
        if (ready)
            File.WriteAllText(Path.Combine(folder, "ready"), "");
        return folder;
    }

    private static void Applications(params object[] apps) =>
        File.WriteAllText(Path.Combine(HostPath, "applications.json"), JArray.FromObject(apps).ToString());

    private static bool Alive(string run) =>
        Directory.Exists("/proc/" + run.Split(' ')[0]) && !File.ReadAllText($"/proc/{run.Split(' ')[0]}/status").Contains("zombie");

    /// <summary>Runs a program of the test output folder as its users start it; its exit code and its output (stderr, then stdout).</summary>
    internal static (int, string) RunProgram(string dll, string arg)
    {
        using var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), arg])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var output = process.StandardError.ReadToEndAsync();
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + text);
    }

    private static void AddServicingStackHost(IServiceCollection services, TestEnvironment env, ServicingStack.Host.Options options)
    {
        // EvroBex.ServicingStack.Host Program.ConfigureServices, with the test environment for MacOsEnvironment
        services.AddSingleton(options)
                .AddSingleton<ApplicationsService>()
                .AddSingleton<IProcessTools>(MacOsProcessTools.Default)
                .AddSingleton<IFileSystemTools>(FileSystemTools.Default)
                .AddSingleton<ServicingStackEndpointServiceFactory>()
                .AddSingleton<IEndpointConfigService, EndpointConfigService>()
                .AddSingleton<IMessageFactory, JsonMessageFactory>()
                .AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>()
                .AddSingleton<IServicingStackConfigService, ServicingStackConfigService>()
                .AddSingleton<ILogger>(Logger.None);
        services.AddSingleton<IEnvironment>(env);
        services.AddSingleton<ISettingsPathEnvironment>(env);
        if (!string.IsNullOrEmpty(options.PkgFile))
            services.AddSingleton<IHostedService, ServicingStack.Host.SetupDataInitializationService>();
        else
            services.AddSingleton<IHostedService, ServicingStack.Host.ServicingStackHostedService>();
    }

    [Fact]
    public async Task SvcHost_RunsTheNewestReadyVersionOfItsApp_RestartsItAfterACrashAndOnARestartRequest_AfterABrokenOne()
    {
        var app = "legacy-" + Guid.NewGuid().ToString("N")[..8];
        var old = Install("1.0.9", false, "svc");
        var current = Install("1.2.0", true, "svc");
        Applications(new { Name = "other", FileName = "other.dll", CustomArgs = "", WaitForExit = false },
                     new ApplicationInfo { Name = app, FileName = "svc.dll", CustomArgs = "", WaitForExit = false });
        using var host = new HostBuilder().ConfigureServices(services =>
        {
            // EvroBex.Svc.Host Program.ConfigureServices
            services.AddSingleton<ApplicationsService>();
            services.AddSingleton<IProcessTools>(MacOsProcessTools.Default);
            services.AddSingleton<IFileSystemTools>(FileSystemTools.Default);
            services.AddSingleton<IHostedService, Svc.Host.SvcHostedService>();
            services.AddSingleton<IMessageFactory, JsonMessageFactory>();
            services.AddSingleton<ServicingStackEndpointServiceFactory>();
            services.AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>(provider =>
                new ApplicationInfoProvider(provider.GetService<ILogger>(), provider.GetService<IFileSystemTools>(), app));
            services.AddSingleton<ILogger>(Logger.None);
        }).Build();
        await host.StartAsync();

        var first = TinyApp.WaitForRuns(current, "svc", 1).Single();
        Assert.False(Directory.Exists(old));
        Process.GetProcessById(int.Parse(first.Split(' ')[0])).Kill();
        var second = TinyApp.WaitForRuns(current, "svc", 2)[^1];
        Assert.NotEqual(first, second);

        var pipe = $"/tmp/brinefen/com.callator.{app}.host";
        Assert.Equal((UnixFileMode)0x180, File.GetUnixFileMode(pipe)); // 600: the hosts and their clients run as root
        Assert.Equal((UnixFileMode)0x3FF, File.GetUnixFileMode("/tmp/brinefen")); // 1777: each user creates its own pipes, none replaces another's
        using (var gone = new NamedPipeClientStream(".", pipe, PipeDirection.InOut)) // a client that ends mid-message
        {
            gone.Connect(1000);
            await new MessageHeader { Signature = Core.Communication.Constants.BrinefenMessageSignature, MessageType = 3, ContentLength = 100, Guid = Guid.NewGuid() }.WriteTo(gone);
        }
        await Task.Delay(1000); // the host makes its pipe anew

        var client = new NamedPipeClient<DesktopMessageTypes>($"com.callator.{app}.host", Logger.None, new JsonMessageFactory());
        Assert.True(client.Initialize());
        await client.SendMessage(DesktopMessageTypes.RestartHostApps, null);
        var runs = TinyApp.WaitForRuns(current, "svc", 3);
        client.Dispose();
        await Task.Delay(1000); // the host makes its pipe anew
        using (var split = new NamedPipeClientStream(".", pipe, PipeDirection.InOut)) // a restart request whose header comes in two writes
        {
            split.Connect(1000);
            byte[] request = [.. Core.Communication.Constants.BrinefenMessageSignature, .. Guid.NewGuid().ToByteArray(), 3, 0, 0, 0, 0, 0, 0, 0];
            split.Write(request, 0, 10);
            await Task.Delay(300);
            split.Write(request, 10, 20);
            runs = TinyApp.WaitForRuns(current, "svc", 4);
        }
        await Task.Delay(1000);
        await host.StopAsync();

        Assert.Equal(4, runs.Length);
        Assert.False(Alive(second));
        Assert.False(Alive(runs[3]));
        Assert.False(client.Initialize()); // a stopped host listens on its pipe no more
        client.Dispose();
    }

    [Fact]
    public void SvcHost_WithoutAnApp_RunsTheAppsOfItsList()
    {
        var current = Install("1.0.0", true, "svc");
        Applications(new ApplicationInfo { Name = "svc", FileName = "svc.dll", CustomArgs = "" });
        using var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "EvroBex.Svc.Host.dll")])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _ = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();

        var runs = TinyApp.WaitForRuns(current, "svc", 1);
        process.Kill(true);

        Assert.Single(runs);
    }

    [Fact]
    public async Task ServicingStackHost_RunsAllItsApps_AndWritesTheServicingStackVersion()
    {
        var current = Install("2.0.1", true, "svc", "ui");
        Applications(new ApplicationInfo { Name = "svc", FileName = "svc.dll", CustomArgs = "" },
                     new ApplicationInfo { Name = "ui", FileName = "ui.dll", CustomArgs = "" });
        File.WriteAllText(Path.Combine(_env.SettingsPath, "servicingstack.json"),
            "{\"UpdateDelaySeconds\":60,\"Applications\":[{\"Name\":\"svc\",\"Version\":\"3.0.0\"},{\"Name\":\"servicingstackhost\",\"Version\":\"1.0.0\"}]}");
        Directory.CreateDirectory(Path.Combine(_env.BrinefenMspRootPath, "servicingstack", "meta"));
        File.WriteAllText(Path.Combine(_env.BrinefenMspRootPath, "servicingstack", "meta", "version.json"), "{\"Name\":\"servicingstackhost\",\"Version\":\"1.4.2\"}");
        using var host = new HostBuilder().ConfigureServices(services => AddServicingStackHost(services, _env, new ServicingStack.Host.Options())).Build();
        await host.StartAsync();

        var svc = TinyApp.WaitForRuns(current, "svc", 1);
        var ui = TinyApp.WaitForRuns(current, "ui", 1);
        await host.StopAsync();

        Assert.Single(svc);
        Assert.Single(ui);
        Assert.False(Alive(svc[0]));
        var apps = JObject.Parse(File.ReadAllText(Path.Combine(_env.SettingsPath, "servicingstack.json")))["Applications"];
        Assert.Equal("3.0.0", (string)apps[0]["Version"]);
        Assert.Equal("1.4.2", (string)apps.Single(p => (string)p["Name"] == "servicingstackhost")["Version"]);
    }

    [Fact]
    public async Task ServicingStackHost_WithAPkgFile_WritesTheSetupDataOfItsName()
    {
        var base32 = SimpleBase.Base32.Rfc4648.Encode(Encoding.ASCII.GetBytes("shop-KEY1|4711|42")).TrimEnd('=');
        ServicingStack.Host.Options options = null;
        Parser.Default.ParseArguments<ServicingStack.Host.Options>(["-p", $"/Volumes/x/BrinefenMSP[[{base32}]].pkg", "-e", "true"])
              .WithParsed(result => options = result);
        using var host = new HostBuilder().ConfigureServices(services => AddServicingStackHost(services, _env, options)).Build();

        await host.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var setupData = JObject.Parse(File.ReadAllText(Path.Combine(_env.SettingsPath, "setupdata.json")));
        Assert.Equal("shop-KEY1", (string)setupData["ShopKey"]);
        Assert.Equal(4711, (int)setupData["CustomerId"]);
        Assert.Equal(42, (int)setupData["PolicyId"]);
        Assert.True((bool)setupData["EnableSetupUI"]);
    }

    [Fact]
    public void EachHost_WithHelpOrAnUnknownFlag_PrintsTheHelpAndExits()
    {
        foreach (var (dll, option) in new[] { ("EvroBex.Svc.Host.dll", "--app"), ("EvroBex.ServicingStack.Host.dll", "--pkg-file"), ("EvroBex.LogDumper.Host.dll", "--run-once") })
        foreach (var arg in new[] { "--help", "--bogus" })
        {
            var (exitCode, output) = RunProgram(dll, arg);
            Assert.Contains(option, output);
            Assert.Equal(0, exitCode);
        }
    }

    [Fact]
    public async Task LogDumperHost_RunOnce_RunsItsRunOnceAppToTheEnd_AndStops()
    {
        var current = Install("1.0.0", true, "logdumper");
        Applications(new ApplicationInfo { Name = "LogDumper", FileName = "logdumper.dll", CustomArgs = "" },
                     new ApplicationInfo { Name = "LogDumper-RunOnce", FileName = "logdumper.dll", CustomArgs = "--run-once", WaitForExit = true });
        LogDumper.Host.Options options = null;
        Parser.Default.ParseArguments<LogDumper.Host.Options>(["--run-once"]).WithParsed(result => options = result);
        using var host = new HostBuilder().ConfigureServices((hostContext, services) =>
        {
            // EvroBex.LogDumper.Host Program.ConfigureServices
            services.AddSingleton<ILogger>(Logger.None);
            services.AddSingleton<ApplicationsService>();
            services.AddSingleton<IProcessTools, MacOsProcessTools>();
            services.AddSingleton<IMacosNativeLib, MacosNativeLib>();
            services.AddSingleton<IFileSystemTools, FileSystemTools>();
            services.AddSingleton<IHostedService, LogDumper.Host.LogDumperHostedService>();
            services.AddSingleton<IMessageFactory, JsonMessageFactory>();
            services.AddSingleton<ServicingStackEndpointServiceFactory>();
            services.AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>(provider =>
                new ApplicationInfoProvider(provider.GetService<ILogger>(), provider.GetService<IFileSystemTools>(), "LogDumper-RunOnce"));
            services.AddSingleton(options);
        }).Build();

        await host.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var run = Assert.Single(TinyApp.Runs(current, "logdumper"));
        Assert.EndsWith(" --run-once", run);
        Assert.False(Alive(run));
    }
}
