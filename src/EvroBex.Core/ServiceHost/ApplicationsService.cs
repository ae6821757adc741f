/*
 * Builds one ApplicationHandler per configured application and starts them in configuration order.
 * It later stops or restarts all of them through the same handler list. Start must run first,
 * because Stop and RestartAllApps act only on the handlers it added.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using Serilog;

using EvroBex.Core.Tools;

namespace EvroBex.Core.ServiceHost
{
  public class ApplicationsService
  {
    readonly List<ApplicationHandler> applicationHandlers = new List<ApplicationHandler>();

    ApplicationInfo[] applications;
    private readonly ILogger logger;
    private readonly IFileSystemTools fileSystem;
    private readonly IApplicationInfoProvider applicationInfoProvider;
    private readonly IProcessTools processTools;

    public ApplicationsService(ILogger logger, IProcessTools processTools, IFileSystemTools fileSystem, IApplicationInfoProvider applicationInfoProvider)
    {
      this.logger = logger;
      this.fileSystem = fileSystem;
      this.processTools = processTools;
      this.applicationInfoProvider = applicationInfoProvider;
    }

    public Task Start()
    {
      applications = applicationInfoProvider.GetHostedApplications();
      if (applications == null)
      {
        logger.Warning("Can't find app configuration file. TODO: implement recovery.");
        return Task.CompletedTask;
      }

      // Every handler uses this assembly's folder as its host path, so version folders are
      // searched beside the running binaries.
      var path = Path.GetDirectoryName(GetType().Assembly.Location);

      foreach (ApplicationInfo info in applications)
      {
        var handler = new ApplicationHandler(path, info, logger, processTools, fileSystem);
        applicationHandlers.Add(handler);
        // Handlers start one after another on this thread, so an app with WaitForExit set delays
        // all later apps until it exits.
        handler.Start();
      }

      return Task.CompletedTask;
    }

    public Task Stop()
    {
      logger.Warning("Service Host stopping...");

      foreach (ApplicationHandler handler in applicationHandlers)
      {
        handler.Stop();
      }

      logger.Warning("Service Host stopped");
      return Task.CompletedTask;
    }

     public void RestartAllApps()
     {
       logger.Information("Going to restart all apps");
       foreach(ApplicationHandler handler in applicationHandlers)
       {
         handler.Restart();
       }
     }
  }
}
