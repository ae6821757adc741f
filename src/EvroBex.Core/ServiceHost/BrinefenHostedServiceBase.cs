/*
 * Adapts the application service to the generic host lifecycle. Start runs the OnStarting hook,
 * then launches the hosted apps, then opens the named-pipe endpoint, then runs OnStart. Stop
 * reverses the work: it closes the endpoint before stopping the apps, then runs OnStop. Derived
 * classes extend behavior only through the three virtual hooks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Serilog;
using Serilog.Core;

using EvroBex.Core.ServiceHost;

using IHostedService = Microsoft.Extensions.Hosting.IHostedService;

namespace EvroBex.Core.ServiceHost
{
  public abstract class BrinefenHostedServiceBase: IHostedService
  {
    private readonly ApplicationsService applicationsService;
    private readonly string name;
    private readonly ServicingStackEndpointService servicingStackEndpointService;

    protected readonly Serilog.ILogger logger;

    protected BrinefenHostedServiceBase(string name, ILogger logger, ApplicationsService applicationsService, ServicingStackEndpointServiceFactory servicingStackEndpointServiceFactory)
    {
      this.name = name;
      this.logger = logger;
      this.applicationsService = applicationsService;
      // The endpoint is created with the same name as the service; that name forms part of its
      // pipe name.
      this.servicingStackEndpointService = servicingStackEndpointServiceFactory.Create(name);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
      logger.Information("Starting service {name}...", name);
      await OnStarting();
      await applicationsService.Start();
      this.servicingStackEndpointService.Start();
      await OnStart();
      logger.Information("Service {name} started", name);
    }

    /// <summary>
    /// The endpoint is closed first, so an update request arriving over the pipe cannot restart
    /// apps while they are being stopped.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
      logger.Information("Stopping service {name}...", name);
      this.servicingStackEndpointService.Stop();
      await applicationsService.Stop();
      await OnStop();
      logger.Information("Service {name} stopped", name);
    }

    protected virtual Task OnStart()
    {
      return Task.CompletedTask;
    }

    protected virtual Task OnStarting()
    {
      return Task.CompletedTask;
    }

    protected virtual Task OnStop()
    {
      return Task.CompletedTask;
    }
  }
}
