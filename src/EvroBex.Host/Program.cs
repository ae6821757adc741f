/*
 * Process entry point. It parses the command line and exits at once with "success" for the Check
 * type; otherwise it sets up Serilog and a fatal exception hook, then runs a generic host backed
 * by Autofac. The logger is built before the container, because ConfigureServices registers the
 * current Log.Logger as an instance and that must already be the configured logger. Options.Type
 * decides which single IHostedService is registered, and most other services are registered as
 * shared singletons.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CommandLine;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core;
using EvroBex.Core.Config;
using EvroBex.Core.IPC;
using EvroBex.Core.Services;
using EvroBex.Core.Services.ResourcesUsage;
using EvroBex.Core.Tools;
using EvroBex.Host.Models;
using EvroBex.Host.Services;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;

namespace EvroBex.Host;

internal class Program
{
    /// <summary>
    /// A single macOS environment instance is shared by the logging setup, the fatal error handler
    /// and the container, so all of them read the same paths.
    /// </summary>
    private static readonly IEnvironment Environment = new MacOsEnvironment();

    internal static void ConfigureServices(Options options, ContainerBuilder containerBuilder)
    {
        // Exactly one IHostedService is registered per run; any type other than SelfUpdate or
        // SetupDevice gets HostedService.
        switch (options.Type)
        {
            case ApplicationsType.SelfUpdate:
                containerBuilder.RegisterType<SelfUpdaterService>().As<IHostedService>().SingleInstance();
                break;
            case ApplicationsType.SetupDevice:
                containerBuilder.RegisterType<SetupDataInitializationService>().As<IHostedService>().SingleInstance();
                break;
            default:
                containerBuilder.RegisterType<HostedService>().As<IHostedService>().SingleInstance();
                break;
        }

        // These are registered as existing instances, so every consumer receives the parsed
        // options and the logger that was configured before the container was built.
        containerBuilder.RegisterInstance(options);
        containerBuilder.RegisterInstance(Log.Logger);
        containerBuilder.RegisterInstance(Environment).SingleInstance();

        // OnActivating calls Initialize when the singleton is first created, so consumers always
        // receive an initialized config.
        containerBuilder
            .RegisterType<DeviceConfigService>()
            .As<IDeviceConfig>()
            .SingleInstance()
            .OnActivating(p => p.Instance.Initialize())
            ;

        containerBuilder
            .RegisterType<EndpointConfigService>()
            .As<IEndpointConfig>()
            .SingleInstance()
            .OnActivating(p => p.Instance.Initialize())
            ;

        // Both interfaces resolve to the same single instance, so state written through one is
        // visible through the other.
        containerBuilder
            .RegisterType<StateConfigService>()
            .As<IStateConfig>()
            .As<IStateConfigService>()
            .SingleInstance()
            .OnActivating(p => p.Instance.Initialize())
            ;

        // These three registrations set no lifetime, so Autofac creates a new instance on each
        // resolve.
        containerBuilder.RegisterType<ApplicationHandler>().As<IApplicationHandler>();
        containerBuilder.RegisterType<ApplicationInstallerService>().As<IApplicationInstallerService>();
        containerBuilder.RegisterType<AgentCommandExecutorService>().As<IAgentCommandExecutorService>();
        containerBuilder.RegisterType<ApplicationArchiveResourceExtractService>().As<IApplicationVersionInfoExtractService>().SingleInstance();

        containerBuilder.RegisterType<ApplicationHandlerService>().As<IApplicationHandlerService>().SingleInstance();
        containerBuilder.RegisterType<Core.Tools.ApplicationInfoTools>().As<IApplicationInfoTools>().SingleInstance();
        containerBuilder.RegisterType<ApplicationsProvider>().SingleInstance();
        containerBuilder.RegisterType<CommonTools>().As<ICommonTools>().SingleInstance();
        containerBuilder.RegisterType<FileSystemTools>().As<IFileSystemTools>().SingleInstance();
        containerBuilder.RegisterType<MacOsProcessTools>().As<IProcessTools>().SingleInstance();
        containerBuilder.RegisterType<MacosNativeLib>().As<IMacosNativeLib>().SingleInstance();
        containerBuilder.RegisterType<ResourcesUsageService>().As<IResourcesUsageService>().SingleInstance();
        containerBuilder.RegisterType<SelfResourceMonitorService>().As<ISelfResourceMonitorService>().SingleInstance();
        containerBuilder.RegisterType<BrinefenScriptsSetupService>().As<IBrinefenScriptsSetupService>().SingleInstance();
        containerBuilder.RegisterType<UpdateLookupService>().As<IUpdateLookupService>().SingleInstance();

        containerBuilder.RegisterType<UpdateServerApi>().AsImplementedInterfaces().SingleInstance();
        containerBuilder.RegisterType<EndpointService>().SingleInstance();
        containerBuilder.RegisterIpc();
    }

    /// <summary>
    /// Builds the global logger. Non-root users get their uid appended and write to the user log
    /// folder. For example, Type SelfUpdate with uid 501 gives EvroBex.Host.SelfUpdate.501 under
    /// UserLogsPath; as root (uid 0) the name is EvroBex.Host.SelfUpdate under LogsPath.
    /// </summary>
    private static void LoggerConfiguration(Options options)
    {
        var typeName = options.Type.ToString();
        var userId = MacOsProcessTools.Default.GetUserId(MacOsProcessTools.Default.GetCurrentProcessUser());
        var isRoot = userId == 0;
        var uidStr = isRoot ? "" : "." + userId;
        var folderPath = isRoot ? Environment.LogsPath : Environment.UserLogsPath;
        var appName = "EvroBex.Host." + typeName + uidStr;

        // These are set before the handler is attached, so a crash during the rest of setup
        // already has a name and paths to report with.
        FatalErrorHandler.AppName = appName;
        FatalErrorHandler.Environment = Environment;

        AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

        // The config services and application info tools are built by hand with a silent logger,
        // because the container does not exist yet and Log.Logger is still unconfigured. They are
        // then passed to the BrinefenElastic sink.
        var deviceConfigService = new DeviceConfigService(Serilog.Core.Logger.None, Environment, FileSystemTools.Default);
        deviceConfigService.Initialize();

        var endpointConfigService = new EndpointConfigService(Serilog.Core.Logger.None, Environment, FileSystemTools.Default);
        endpointConfigService.Initialize();

        var applicationInfoTools = new Core.Tools.ApplicationInfoTools(Serilog.Core.Logger.None, FileSystemTools.Default);

        // File output rolls daily, keeps 31 files and limits each file to 100 MiB (104,857,600
        // bytes). Events below Information are dropped.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(folderPath, appName + ".log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 100 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.BrinefenElastic(appName, deviceConfigService, endpointConfigService, applicationInfoTools, Environment)
            .MinimumLevel.Information()
            .CreateLogger();
    }

    private static async Task Main(string[] args)
    {
        Options? options = null;
        // WithNotParsed throws, so control reaches the next statement only with options assigned,
        // which is what lets the null-forgiving operator hold.
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(result => { options = result; })
            .WithNotParsed(p => throw new Exception($"Failed to parse input parameters, args - {string.Join(" ", args)}, output - {p.Output()}"));

        // Check is the default type and works as a probe: it prints success and exits before
        // logging or the host is set up.
        if (options!.Type == ApplicationsType.Check)
        {
            Console.WriteLine("success");
            return;
        }

        LoggerConfiguration(options);

        // Any architecture other than Arm64 is reported as x86_64.
        var agentArch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
                       System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x86_64";
        var runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        Log.Information("Agent started: process={process} arch={agent_arch} runtime={dotnet_runtime}",
            "host", agentArch, runtime);

        // UseConsoleLifetime keeps the host running until a console shutdown signal arrives, then
        // calls StopAsync on the registered hosted service.
        await new HostBuilder()
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(builder =>
            {
                ConfigureServices(options, builder);
            })
            .UseConsoleLifetime()
            .RunConsoleAsync();
    }
}
