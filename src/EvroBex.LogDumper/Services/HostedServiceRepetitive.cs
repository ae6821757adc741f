/*
 * Runs the hourly log dump. Once the device has a UUID, it schedules a FluentScheduler job that
 * dumps logs at once and then every hour, and StartAsync returns. The host keeps the process alive
 * for the scheduled job.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FluentScheduler;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Core.Config;

namespace EvroBex.LogDumper.Services
{
    public class HostedServiceRepetitive : HostedServiceBase, IHostedService
    {
        public HostedServiceRepetitive(IHostApplicationLifetime applicationLifetime) : base(applicationLifetime)
        {
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            logDumperService = container.Resolve<LogDumperService>();
            await ScheduleLogDumps(cancellationToken);
        }

        private async Task ScheduleLogDumps(CancellationToken cancellationToken)
        {
            var deviceConfigService = container.Resolve<IDeviceConfigService>();
            var logger = container.Resolve<ILogger>();

            // Polls once a minute, because uploads need a device UUID. The generic host awaits
            // StartAsync, so startup does not finish until the UUID appears. Cancelling the token
            // ends the wait with a TaskCanceledException.
            while (string.IsNullOrEmpty(deviceConfigService.DeviceUuid))
            {
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            }

            JobManager.AddJob(
                () => logDumperService.DumpLogs(),
                s => s.WithName("Dump logs").ToRunNow().AndEvery(1).Hours()
            );

            logger.Information("Dump logs job is scheduled");
        }

        private LogDumperService logDumperService;
    }
}
