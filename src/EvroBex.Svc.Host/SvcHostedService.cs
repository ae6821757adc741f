/*
 * Hosted service that hands the app name from IApplicationInfoProvider, the logger, applications
 * service and endpoint factory to BrinefenHostedServiceBase, and initializes the process tools on
 * construction.
 */
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Tools;
using Serilog;

namespace EvroBex.Svc.Host
{
  public class SvcHostedService : BrinefenHostedServiceBase
  {
    public SvcHostedService(ILogger logger, 
      IProcessTools processTools, 
      IApplicationInfoProvider applicationInfoProvider, 
      ApplicationsService applicationsService, 
      ServicingStackEndpointServiceFactory endpointFactory)
      : base(applicationInfoProvider.App, logger, applicationsService, endpointFactory)
    {
      processTools.Initialize();
    }
  }
}
