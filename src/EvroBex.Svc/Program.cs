/*
 * Starts the service process at below-normal CPU priority, sets up global crash handling and the
 * Serilog logger, then runs a generic host whose only hosted service is HostedService until the
 * console lifetime ends it.
 */
using Destructurama;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using EvroBex.Core;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using System.Diagnostics;

namespace EvroBex.Svc
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            var hostBuilder = new HostBuilder()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddSingleton<IHostedService, HostedService>()
                            .AddSingleton(Log.Logger);
                });

            ConfigLogger();

            // UseConsoleLifetime stops the host on Ctrl+C or a termination signal, which calls
            // HostedService.StopAsync.
            await hostBuilder.UseConsoleLifetime().Build().RunAsync();
        }

        private static void ConfigLogger()
        {
            // This is a separate environment instance from the one the container later creates.
            var env = new MacOsEnvironment();

            FatalErrorHandler.AppName = "EvroBex.Svc";
            FatalErrorHandler.Environment = env;

            AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

            FlurlTools.Config();

            // The configuration services are built with a silent logger because the real logger
            // does not exist yet. They are initialized here so the sink added by
            // WriteTo.BrinefenRollbar can read them.
            var deviceConfig = new DeviceConfigService(Serilog.Core.Logger.None, env, FileSystemTools.Default);
            deviceConfig.Initialize();

            var endpointConfig = new EndpointConfigService(Serilog.Core.Logger.None, env, FileSystemTools.Default);
            endpointConfig.Initialize();

            var applicationInfoTools = new ApplicationInfoTools(Serilog.Core.Logger.None, FileSystemTools.Default);

            // The global minimum of Information overrides the Verbose levels on the sinks, so
            // Verbose and Debug events are dropped. Log files roll daily or at 104857600 bytes
            // (100 MiB), and at most 31 files are kept.
            Log.Logger = new LoggerConfiguration()
                .Destructure.UsingAttributes()
                .WriteTo.ColoredConsole(
                    LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}")
                .WriteTo.File(
                    Path.Combine(env.LogsPath, "EvroBex.Svc.log"),
                    LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 104857600L,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .WriteTo.BrinefenRollbar("EvroBex.Svc", deviceConfig, endpointConfig, applicationInfoTools)
                .Enrich.FromLogContext()
                .MinimumLevel.Information()
                .CreateLogger();
        }
    }
}
