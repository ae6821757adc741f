/*
 * Runs the regular servicing stack service on top of BrinefenHostedServiceBase. Before the base
 * startup, it reconciles the recorded version of the servicingstackhost application with the
 * version file in the installed service directory. The config file lists installed applications:
 * if the host entry is missing it is added, and if its version is lower it is replaced, then the
 * config is saved. Any failure in this check is logged and swallowed so the service still starts.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Host
{
  [UsedImplicitly]
  public class ServicingStackHostedService : BrinefenHostedServiceBase
  {
    private readonly IEnvironment environment;
    private readonly IFileSystemTools fileSystem;
    private readonly IServicingStackConfigService servicingStackConfig;

    /// <summary>
    /// The base receives the name servicingstack; processTools is initialized here and not kept in
    /// a field.
    /// </summary>
    public ServicingStackHostedService(ILogger logger, IEnvironment environment,
                                       IFileSystemTools fileSystem, IProcessTools processTools,
                                       IServicingStackConfigService servicingStackConfig, ApplicationsService applicationsService,
                                       ServicingStackEndpointServiceFactory endpointFactory)
      : base("servicingstack", logger, applicationsService, endpointFactory)
    {
      this.environment = environment;
      this.fileSystem = fileSystem;
      this.servicingStackConfig = servicingStackConfig;
      processTools.Initialize();
    }

    protected override Task OnStarting()
    {
      EnsureServicingStackHostVersionSynchronize();
      return base.OnStarting();
    }

    private void EnsureServicingStackHostVersionSynchronize()
    {
      try
      {
        // Without the config file there is nothing to reconcile, so the check is skipped rather
        // than creating one.
        if (!fileSystem.IsFileExists(servicingStackConfig.Path))
        {
          logger.Information("servicingstack.json file not found at {path}. skipping validation servicingstackhost version",
                             servicingStackConfig.Path);
          return;
        }

        servicingStackConfig.Initialize();

        var realServicingStackHostInfo = GetRealServicingStackHostInfo();

        if (realServicingStackHostInfo == null)
        {
          logger.Warning("Can't find real version of servicing stack host");
          return;
        }

        // A snapshot array is edited and then written back as a new list, so the replacement below
        // goes through the property setter.
        var applications = servicingStackConfig.Applications.ToArray();
        var servicingStackHostApp = applications.FirstOrDefault(p => p.Name == "servicingstackhost");

        if (servicingStackHostApp == null)
        {
          logger.Warning("Can't find application info for servicing stack host in installed applications.");
          servicingStackConfig.Applications.Add(realServicingStackHostInfo);
          servicingStackConfig.Save();
        }
        else if (servicingStackHostApp.Version < realServicingStackHostInfo.Version)
        {
          logger.Information("Real version {realVersion} of servicing stack host more then saved in metadata file {actualVersion}. Going to update",
                             realServicingStackHostInfo.Version, servicingStackHostApp.Version);
          var index = applications.IndexOf(servicingStackHostApp);
          applications[index] = realServicingStackHostInfo;
          servicingStackConfig.Applications = applications.ToList();
          servicingStackConfig.Save();
        }

        logger.Information("Servicing stack host version synchronized as {version}.", realServicingStackHostInfo.Version);
      }
      catch (System.Exception err)
      {
        logger.Error(err, "Failed to ensure servicing stack host version");
      }
    }

    /// <summary>
    /// Returns null when version.json is unreadable or fails to deserialize, which makes the caller
    /// skip the sync with a warning.
    /// </summary>
    [CanBeNull]
    private ApplicationVersionInfo GetRealServicingStackHostInfo()
    {
      try
      {
        var path = Path.Combine(environment.BrinefenMspRootPath, "servicingstack", "meta", "version.json");
        var json = fileSystem.ReadAllText(path, 0);
        var versionInfo = JsonConvert.DeserializeObject<ApplicationVersionInfo>(json);
        logger.Information("Read real servicing stack host version info from {from} as {@info}", path, versionInfo);
        return versionInfo;
      }
      catch (System.Exception err)
      {
        logger.Warning(err, "Failed to load real servicing stack host version info.");
        return null;
      }
    }
  }
}
