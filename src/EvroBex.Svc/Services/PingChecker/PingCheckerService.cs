using System.Diagnostics;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;
using Serilog;
using Brinefen.Contracts.Models.ResourceMonitoring;

namespace EvroBex.Svc.Services.PingChecker;

public class PingCheckerService : IPingCheckerService
{
    private readonly IBackendApi backendApi;
    private readonly ILogger logger;
    private readonly IPing.Factory pingFactory;
    private readonly List<global::EvroBex.Svc.Services.PingChecker.PingChecker> runningPingChecks = new();

    public PingCheckerService(IBackendApi backendApi, ILogger logger, IPing.Factory pingFactory)
    {
        this.backendApi = backendApi;
        this.logger = logger;
        this.pingFactory = pingFactory;
    }

    public void DoChecks(PingCheck[] newPingChecks)
    {
        if (newPingChecks == null)
            return;

        logger.Information("Do new system/ping checks: {newPingCheckNames}.", string.Join(", ", newPingChecks.Select(p => p.Name)));

        try
        {
            lock (runningPingChecks)
            {
                if (runningPingChecks.Any())
                {
                    logger.Debug("Cancelling existing system/ping checks: {runningPingCheckNames}.", string.Join(", ", runningPingChecks.Select(p => p.Name)));

                    runningPingChecks.ForEach(p => p.Stop());
                    runningPingChecks.Clear();
                }

                foreach (var pingCheck in newPingChecks)
                {
                    var pingChecker = new global::EvroBex.Svc.Services.PingChecker.PingChecker(pingCheck, backendApi, logger, pingFactory);
                    pingChecker.Start();
                    runningPingChecks.Add(pingChecker);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Can't start system/ping checks");
        }
    }
}
