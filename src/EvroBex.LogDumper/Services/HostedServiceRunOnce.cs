/*
 * Performs one log dump during host startup and then asks the host to stop, so RunConsoleAsync in
 * Program returns.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Hosting;

namespace EvroBex.LogDumper.Services
{
    public class HostedServiceRunOnce : HostedServiceBase
    {
        public HostedServiceRunOnce(IHostApplicationLifetime applicationLifetime) : base(applicationLifetime)
        {
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            logDumperService = container.Resolve<LogDumperService>();
            // DumpLogs blocks until the machine-wide dump mutex is obtained and the dump ends. If
            // it throws, StopApplication is not reached and the exception leaves StartAsync.
            logDumperService.DumpLogs();
            applicationLifetime.StopApplication();

            return Task.CompletedTask;
        }

        private LogDumperService logDumperService;
    }
}
