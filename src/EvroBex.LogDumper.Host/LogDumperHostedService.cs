/*
 * Runs the base servicing host for the app reported by the application info provider, and asks the
 * host to shut down right after starting when the parsed options select run-once or metrics mode.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Tools;

namespace EvroBex.LogDumper.Host
{
    public class LogDumperHostedService : BrinefenHostedServiceBase
    {
        private readonly IHostApplicationLifetime host;
        private readonly Options options;

        public LogDumperHostedService(ILogger logger, IHostApplicationLifetime host, IProcessTools processTools,
                                      IApplicationInfoProvider applicationInfoProvider, ApplicationsService applicationsService, ServicingStackEndpointServiceFactory endpointFactory,
                                      Options options)
                                      : base(applicationInfoProvider.App, logger, applicationsService, endpointFactory)
        {
            this.host = host;
            this.options = options;
            processTools.Initialize();
        }

        protected override Task OnStart()
        {
            // Null options count as Regular. Any other mode requests application shutdown, but the
            // base start logic below still runs first.
            if ((options?.Mode ?? Mode.Regular) != Mode.Regular)
            {
                host.StopApplication();
            }

            return base.OnStart();
        }
    }
}
