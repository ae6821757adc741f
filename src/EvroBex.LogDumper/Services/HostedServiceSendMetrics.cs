/*
 * Sends metrics, then dumps logs, then stops the host, in that order; the dump starts only after
 * SendMetrics has completed.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Hosting;

namespace EvroBex.LogDumper.Services;

public class HostedServiceSendMetrics : HostedServiceBase
{
    public HostedServiceSendMetrics(IHostApplicationLifetime applicationLifetime) : base(applicationLifetime)
    {
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        var metricsService = container.Resolve<IMetricsService>();
        var logDumperService = container.Resolve<LogDumperService>();
        await metricsService.SendMetrics();
        logDumperService.DumpLogs();
        // Stopping the host makes RunConsoleAsync return, so Program disposes its mode mutex.
        applicationLifetime.StopApplication();
    }
}
