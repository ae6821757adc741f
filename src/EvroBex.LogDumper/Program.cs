/*
 * Starts the log uploader in one of three modes picked from the command line: hourly repeating
 * dumps, a single dump, or a metrics send followed by a dump. Main parses the flags and registers
 * the one hosted service for that mode with the generic host. It then configures the global
 * Serilog logger. For the run-once and send-metrics modes it waits on a machine-wide named mutex,
 * so only one process of each of those modes runs at a time. The host runs until the service stops
 * it or the console is interrupted, and the mutex is disposed on the way out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.LogDumper.Services;

namespace EvroBex.LogDumper
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // The whole process runs at below-normal priority, so the OS scheduler favors other
            // processes over its file reading and uploading.
            var thisProcess = Process.GetCurrentProcess();
            thisProcess.PriorityClass = ProcessPriorityClass.BelowNormal;

            // On a parse error, or a help or version request, WithParsed is not called, so options
            // stays null and the process exits without doing anything.
            Options? options = null;
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(result => options = result);
            if (options == null)
            {
                return;
            }

            var mode = GetMode(options);

            var builder = new HostBuilder()
                .ConfigureServices(
                    (hostContext, services) =>
                    {
                        // The discard makes the switch run; an unknown mode throws while the host
                        // is being built, not earlier.
                        _ = mode switch
                        {
                            Mode.Repetitive => services.AddSingleton<IHostedService, HostedServiceRepetitive>(),
                            Mode.RunOnce => services.AddSingleton<IHostedService, HostedServiceRunOnce>(),
                            Mode.SendMetrics => services.AddSingleton<IHostedService, HostedServiceSendMetrics>(),
                            _ => throw new ArgumentOutOfRangeException()
                        };
                    }
                );

            // This must run before the host is built, because each hosted service's container
            // captures Log.Logger when it is constructed during the host run.
            ConfigLogger(mode);

            // Only the two one-shot modes get a mutex name, so in Repetitive mode the wait below
            // is skipped; dumps are still serialized by the separate mutex inside
            // LogDumperService.
            var mutexName = mode switch
            {
                Mode.RunOnce => MutexNameRunOnce,
                Mode.SendMetrics => MutexNameSendMetrics,
                _ => ""
            };

            var mutex = new Mutex(false, mutexName);

            try
            {
                if (!string.IsNullOrWhiteSpace(mutexName))
                {
                    Log.Logger.Debug("Mutex name is '{mutexName}'", mutexName);

                    // WaitOne blocks with no timeout until the mutex is free. If the previous
                    // owner exited without releasing it, AbandonedMutexException is thrown, but
                    // this thread then owns the mutex. The loop waits again, which succeeds at
                    // once on an owned mutex, and breaks. So "Mutex owned" is only logged after an
                    // abandoned mutex.
                    while (true)
                    {
                        try
                        {
                            mutex.WaitOne();
                            break;
                        }
                        catch (AbandonedMutexException _)
                        {
                            // ignore
                        }

                        Log.Logger.Information("Mutex owned");
                    }
                }

                // The mutex stays owned for the whole host run, so a second process of the same
                // mode blocks above until this one exits.
                await builder.RunConsoleAsync();
            }
            finally
            {
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// --run-once wins over --send-metrics, and with neither flag the mode is Repetitive; the
        /// three patterns cover every combination of the two booleans.
        /// </summary>
        private static Mode GetMode(Options options) => options switch
        {
            { RunOnce: false, SendMetrics: false } => Mode.Repetitive,
            { RunOnce: false, SendMetrics: true } => Mode.SendMetrics,
            { RunOnce: true } => Mode.RunOnce
        };

        /// <summary>
        /// The config services are built directly with Logger.None, because no container exists yet
        /// and Log.Logger is not configured. Every event goes to the console, the remote error sink
        /// and a per-mode file. The file rolls daily, keeps 31 files and is capped at 1024 * 1024 *
        /// 100 = 104,857,600 bytes. MinimumLevel.Information applies to the whole logger, so Debug
        /// and Verbose events are dropped even though each sink names Verbose.
        /// </summary>
        private static void ConfigLogger(Mode mode)
        {
            string appName = mode switch
            {
                Mode.Repetitive => "EvroBex.LogDumper",
                Mode.RunOnce => "EvroBex.LogDumper.RunOnce",
                Mode.SendMetrics => "EvroBex.LogDumper.Metrics",
                _ => throw new ArgumentOutOfRangeException()
            };

            var environment = new MacOsEnvironment();

            var deviceConfigService = new DeviceConfigService(Logger.None, environment, FileSystemTools.Default);
            deviceConfigService.Initialize();

            var endpointConfigService = new EndpointConfigService(Logger.None, environment, FileSystemTools.Default);
            endpointConfigService.Initialize();
            var appTools = new ApplicationInfoTools(Logger.None, FileSystemTools.Default);

            // The handler's static name and environment are set before it is subscribed, so any
            // crash report raised afterwards has both.
            FatalErrorHandler.AppName = appName;
            FatalErrorHandler.Environment = environment;

            AppDomain.CurrentDomain.UnhandledException += FatalErrorHandler.HandleFatalException;

            Log.Logger = new LoggerConfiguration()
                .WriteTo.ColoredConsole(
                    LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}"
                )
                .WriteTo.BrinefenRollbar(
                    appName,
                    deviceConfigService,
                    endpointConfigService,
                    appTools
                )
                .WriteTo.File(
                    Path.Combine(environment.LogsPath, appName + ".log"),
                    LogEventLevel.Verbose,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024 * 1024 * 100
                )
                .MinimumLevel.Information()
                .CreateLogger();
        }


        private enum Mode
        {
            Repetitive,
            RunOnce,
            SendMetrics
        }

        /// <summary>
        /// Both flags default to false, and that combination selects Repetitive mode.
        /// </summary>
        private class Options
        {
            [Option(
                longName: "run-once",
                Required = false,
                Default = false)]
            public bool RunOnce { get; set; }

            [Option(
                longName: "send-metrics",
                Required = false,
                Default = false)]
            public bool SendMetrics { get; set; }
        }

        /// <summary>
        /// The Global\ prefix requests a machine-wide mutex, so separate processes of the same mode
        /// open the same object.
        /// </summary>
        private const string MutexNameRunOnce = @"Global\BrinefenMSP LogDumper Main RunOnce";
        private const string MutexNameSendMetrics = @"Global\BrinefenMSP LogDumper Main SendMetrics";
    }
}
