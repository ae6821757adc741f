/*
 * Entry point for the servicing stack host process. It parses the command line, builds a global
 * Serilog logger, then runs a generic host whose shared singletons include the parsed options and
 * that logger. The logger writes to the console, a rolling file and a remote sink fed by three
 * config services. One of three hosted services decides the run's job: writing setup data from a
 * package file name, copying this process's own binaries over the installed service, or running
 * the regular servicing stack service. The logger must exist before the host is built, because the
 * instance current at registration is the one injected.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using EvroBex.Contracts.Desktop;
using EvroBex.Core;
using EvroBex.Core.Communication;
using EvroBex.Core.Communication.Json;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Host
{
  public static class Program
  {
    private static async Task Main(string[] args)
    {
      Options options = null;
      // WithParsed fires only when parsing succeeds, so on bad or help arguments options stays
      // null and the process exits without starting a host.
      Parser.Default.ParseArguments<Options>(args)
            .WithParsed(result => options = result);
      if (options == null)
      {
        return;
      }
      ConfigLogger(options);

      await new HostBuilder()
          .ConfigureServices((hostContext, services) =>
                              {
                                services.AddSingleton(options)
                                        .AddSingleton<ApplicationsService>()
                                        .AddSingleton<IProcessTools>(MacOsProcessTools.Default)
                                        .AddSingleton<IFileSystemTools>(FileSystemTools.Default)
                                        .AddSingleton<ServicingStackEndpointServiceFactory>()
                                        .AddSingleton<IEnvironment, MacOsEnvironment>()
                                        .AddSingleton<IEndpointConfigService, EndpointConfigService>()
                                        .AddSingleton<IMessageFactory, JsonMessageFactory>()
                                        .AddSingleton<IApplicationInfoProvider, ApplicationInfoProvider>()
                                        .AddSingleton<IServicingStackConfigService, ServicingStackConfigService>()
                                        .AddSingleton(Log.Logger);

                                // One instance serves both IEnvironment and
                                // ISettingsPathEnvironment; because it is added after the
                                // MacOsEnvironment type registration above, resolving a single
                                // IEnvironment yields this later registration.
                                var env = new MacOsEnvironment();

                                services.AddSingleton<IEnvironment>(env);
                                services.AddSingleton<ISettingsPathEnvironment>(env);

                                // Only one hosted service is added; a pkg file takes precedence
                                // over self-update, and with neither the regular service runs.
                                if (!string.IsNullOrEmpty(options.PkgFile))
                                {
                                  Console.WriteLine("Found pkg parameter " + options.PkgFile);
                                  services.AddSingleton<IHostedService, SetupDataInitializationService>();
                                }
                                else if (!string.IsNullOrEmpty(options.SelfUpdate))
                                {
                                  Console.WriteLine("Self update parameter detected " + options.SelfUpdate);
                                  services.AddSingleton<IHostedService, SelfUpdaterService>();
                                }
                                else
                                {
                                  Console.WriteLine("Running ServicingStackHostedService");
                                  services.AddSingleton<IHostedService, ServicingStackHostedService>();
                                }
                              }).UseConsoleLifetime().RunConsoleAsync();
    }

    private static void ConfigLogger(Options options)
    {
      // The name picks the log file and the fatal handler's label, so updater runs log to a
      // separate file from the service.
      var appName = string.IsNullOrEmpty(options.SelfUpdate) ? "EvroBex.Host.ServicingStack" : "EvroBex.HostUpdater";
      var environment = new MacOsEnvironment();
      FatalErrorHandler.AppName = appName;
      FatalErrorHandler.Environment = environment;

      AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

      // These config services get Logger.None because the real logger is built from them below and
      // does not exist yet.
      var deviceConfig = new DeviceConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      deviceConfig.Initialize();
      var endpointConfig = new EndpointConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      endpointConfig.Initialize();

      var servicingStackConfig = new ServicingStackConfigService(Serilog.Core.Logger.None, environment, FileSystemTools.Default);
      servicingStackConfig.Initialize();

      Log.Logger = new LoggerConfiguration().WriteTo.ColoredConsole(LogEventLevel.Verbose)
                                            .WriteTo.File(Path.Combine(environment.LogsPath, appName + ".log"),
                                                          fileSizeLimitBytes: 104857600,
                                                          rollingInterval: RollingInterval.Day)
                                            .WriteTo.BrinefenRollbar(appName, "servicingstackhost", servicingStackConfig, deviceConfig, endpointConfig)
                                            .MinimumLevel.Information()
                                            .CreateLogger();
    }
  }
}
