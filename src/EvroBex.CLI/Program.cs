using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using EvroBex.CLI.Services;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages.Cli;
using EvroBex.Core;
using EvroBex.Core.Config;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.CLI;

internal class Program
{
    private static readonly IEnvironment Environment = new MacOsEnvironment();
    private static IServiceProvider _serviceProvider;

    private static void LoggerConfiguration()
    {
        FatalErrorHandler.AppName = "EvroBex.CLI";
        FatalErrorHandler.Environment = Environment;
        AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

        var deviceConfig = new DeviceConfigService(Logger.None, Environment, FileSystemTools.Default);
        deviceConfig.Initialize();

        var endpointConfig = new EndpointConfigService(Logger.None, Environment, FileSystemTools.Default);
        endpointConfig.Initialize();

        var applicationInfoTools =
            new ApplicationInfoTools(Logger.None, FileSystemTools.Default);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(Environment.LogsPath, "EvroBex.CLI.log"),
                outputTemplate: @"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 100 * 1024 * 1024,
                rollingInterval: RollingInterval.Day)
            .WriteTo.BrinefenRollbar("EvroBex.CLI", deviceConfig, endpointConfig, applicationInfoTools)
            .MinimumLevel.Information()
            .CreateLogger();
    }

    private static void Initialize()
    {
        LoggerConfiguration();

        _serviceProvider = new ServiceCollection()
            .AddSingleton(Log.Logger)
            .AddSingleton<IConsoleService, ConsoleService>()
            .AddSingleton<IFileSystemTools, FileSystemTools>()
            .AddSingleton<IApplicationInfoTools, ApplicationInfoTools>()
            .AddSingleton<ISettingsPathEnvironment>(Environment)
            .AddSingleton<IVersionService, VersionService>()
            .AddSingleton<ISvcConnectionService, SvcConnectionService>()
            .AddSingleton<IMessageFactory>(new JsonMessageFactory())
            .AddSingleton<IPCSettingsMac>()
            .AddSingleton<IArgumentsParsingService, ArgumentsParsingService>()
            .AddSingleton<INamedPipeClient<CliMessageTypes>.Factory>(serviceProvider => name =>
                new NamedPipeClient<CliMessageTypes>(name, serviceProvider.GetService<ILogger>(),
                    serviceProvider.GetService<IMessageFactory>(), serviceProvider.GetService<IPCSettingsMac>()))
            .BuildServiceProvider();
    }

    private static async Task Main(string[] args)
    {
        Initialize();
        await _serviceProvider.GetService<IArgumentsParsingService>().ParseAndRun(args);
    }
}
