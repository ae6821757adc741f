/*
 * Parses command-line flags, sets up the global Serilog logger and the fatal-error handler for the
 * chosen mode, then builds and runs a console host that wires the log dumper hosted service and
 * its dependencies. The mode picks two names: a short one for the application info provider, and a
 * longer one for the log file, the fatal handler and the BrinefenRollbar sink. ConfigLogger runs
 * before the host is built because the container registers whatever Log.Logger instance exists at
 * that moment.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using EvroBex.Core;
using EvroBex.Core.Communication;
using EvroBex.Core.Communication.Json;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using Serilog;
using Serilog.Core;

namespace EvroBex.LogDumper.Host
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            Options options = null;

            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(result => options = result);
            // Parse errors and help or version requests leave options null. Parser.Default has
            // already written its message to the console, so Main just exits.
            if (options == null)
            {
                return;
            }

            var mode = options.Mode;

            ConfigLogger(mode);

            var appName = mode switch
            {
                Mode.Regular   => "LogDumper",
                Mode.RunOnce   => "LogDumper-RunOnce",
                Mode.SendMetrics => "LogDumper-Metrics",
                _            => throw new ArgumentOutOfRangeException()
            };

            await new HostBuilder().ConfigureServices((hostContext, services) =>
                                   {
                                       // This captures the instance assigned in ConfigLogger. A
                                       // later reassignment of Log.Logger would not reach injected
                                       // services.
                                       services.AddSingleton<ILogger>(Log.Logger);
                                       services.AddSingleton<ApplicationsService>();
                                       services.AddSingleton<IProcessTools, MacOsProcessTools>();
                                       services.AddSingleton<IMacosNativeLib, MacosNativeLib>();
                                       services.AddSingleton<IFileSystemTools, FileSystemTools>();
                                       services.AddSingleton<IHostedService, LogDumperHostedService>();
                                       services.AddSingleton<IMessageFactory, JsonMessageFactory>();
                                       services.AddSingleton<ServicingStackEndpointServiceFactory>();
                                       // A factory registration is used so the mode-specific
                                       // appName can be passed alongside the logger and
                                       // file-system tools resolved from the container.
                                       services.AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>(provider =>
                                           new ApplicationInfoProvider(
                                               provider.GetService<Serilog.ILogger>(),
                                               provider.GetService<IFileSystemTools>(), appName)
                                       );
                                       // The parsed options instance itself is registered so
                                       // LogDumperHostedService can read its Mode.
                                       services.AddSingleton(options);
                                   })
                                   .UseConsoleLifetime()
                                   .RunConsoleAsync();
        }

        private static void ConfigLogger(Mode mode)
        {
            var appName = mode switch
            {
                Mode.Regular   => "EvroBex.Host.LogDumper",
                Mode.RunOnce   => "EvroBex.Host.LogDumper.RunOnce",
                Mode.SendMetrics => "EvroBex.Host.LogDumper.Metrics",
                _            => throw new ArgumentOutOfRangeException()
            };

            var env = new MacOsEnvironment();
            FatalErrorHandler.AppName = appName;
            FatalErrorHandler.Environment = env;
            // AppName and Environment are set before subscribing, so the handler has both if an
            // unhandled exception occurs later.
            AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;            

            // Logger.None is used because Log.Logger is only configured at the end of this method.
            var deviceConfigService = new DeviceConfigService(Logger.None, env, FileSystemTools.Default);
            deviceConfigService.Initialize();
            var endpointConfigService = new EndpointConfigService(Logger.None, env, FileSystemTools.Default);
            endpointConfigService.Initialize();
            var servicingStackConfigService = new ServicingStackConfigService(Logger.None, env, FileSystemTools.Default);
            servicingStackConfigService.Initialize();

            // The log file sits under env.LogsPath and is named after the mode, for example
            // EvroBex.Host.LogDumper.RunOnce.log. It rolls daily, and each file is capped at
            // 104857600 bytes (100 MiB). Without rollOnFileSizeLimit, events past the cap are
            // dropped until the next day's file. Information is the minimum level, so Debug and
            // Verbose events are discarded.
            Log.Logger = new LoggerConfiguration()
                         .WriteTo.ColoredConsole()
                         .WriteTo.File(
                              Path.Combine(env.LogsPath, $"{appName}.log"),
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 104857600,
                              rollingInterval: RollingInterval.Day)
                         .BrinefenRollbar(appName, "logdumperhost", servicingStackConfigService, deviceConfigService, endpointConfigService)
                         .MinimumLevel.Information()
                         .CreateLogger();
        }
    }
}
