/*
 * Entry point for the service host: parses the command line into Options, sets up logging and the
 * fatal-exception handler, then builds a generic host whose container holds singletons for the
 * application, process, file-system, messaging and endpoint services, and runs SvcHostedService
 * until the console lifetime stops it.
 */
using System;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using EvroBex.Core;
using EvroBex.Core.Communication;
using EvroBex.Core.Communication.Json;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Host
{
  internal static class Program
  {
    private static async Task Main(string[] args)
    {
      var options = default(Options);

      var parserResult = CommandLine.Parser.Default.ParseArguments<Options>(args);
      parserResult.WithParsed(result => options = result);
      // WithParsed only runs on a successful parse, so on errors or a help request options stays
      // null and the process exits without starting a host.
      if (options == null)
      {
        return;
      }

      // Must come before the host is built: the ILogger singleton below is taken from Log.Logger,
      // which would otherwise still be the default logger.
      ConfigLogger(options);

      var builder = new HostBuilder()
        .ConfigureServices((hostContext, services) =>
          {
            services.AddSingleton<ApplicationsService>();
            services.AddSingleton<IProcessTools>(MacOsProcessTools.Default);
            services.AddSingleton<IFileSystemTools>(FileSystemTools.Default);
            services.AddSingleton<IHostedService, SvcHostedService>();
            services.AddSingleton<IMessageFactory, JsonMessageFactory>();

            services.AddSingleton<ServicingStackEndpointServiceFactory>();
            // The app name is trimmed here, and is null when no -a value was given.
            services.AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>(provider =>
              new ApplicationInfoProvider(
                provider.GetService<ILogger>(),
                provider.GetService<IFileSystemTools>(),
                options.App?.Trim()));
            services.AddSingleton<ILogger>(Log.Logger);

            services.Configure<IProcessTools>(opt => opt.Initialize());
          })
        .UseConsoleLifetime();

      await builder.RunConsoleAsync();
    }


    private static void ConfigLogger(Options options)
    {
      // For example, "-a ' Mail '" gives "EvroBex.Host.Mail" and no -a gives
      // "EvroBex.Host.unknown"; this also names the log file.
      var appName = $"EvroBex.Host.{options.App?.Trim() ?? "unknown"}";

      var environment = new MacOsEnvironment();

      FatalErrorHandler.AppName = appName;
      FatalErrorHandler.Environment = environment;
      AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

      // The config services get Logger.None because the real logger does not exist yet; they are
      // initialized first so the Rollbar sink can read them.
      var deviceConfig = new DeviceConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      deviceConfig.Initialize();

      var endpointConfig = new EndpointConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      endpointConfig.Initialize();

      var servicingStackConfig = new ServicingStackConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      servicingStackConfig.Initialize();

      // The global Information minimum overrides the Verbose sink settings. The file rolls daily
      // or at 100 MB and keeps 31 files.
      Log.Logger = new LoggerConfiguration()
        .WriteTo.ColoredConsole(
          // restrictedToMinimumLevel:
          LogEventLevel.Verbose,
          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}")

        .WriteTo.File(
          // path:
          System.IO.Path.Combine(environment.LogsPath, appName + ".log"),
          // restrictedToMinimumLevel:
          LogEventLevel.Verbose,
          // outputTemplate: 
          "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
          fileSizeLimitBytes: 100L * 1024 * 1024, // 100 MB
          retainedFileCountLimit: 31,
          rollingInterval: RollingInterval.Day)

        .BrinefenRollbar(appName, "svchost", servicingStackConfig, deviceConfig, endpointConfig)
        .MinimumLevel.Information()
        .CreateLogger();
    }
  }
}
