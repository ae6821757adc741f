/*
 * Loads the hosted application list from applications.json beside the running assembly. If an App
 * name was given, it keeps only entries whose trimmed Name equals the trimmed App.
 */
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Serilog;

using EvroBex.Core.Tools;
using EvroBex.Tools;

namespace EvroBex.Core.ServiceHost
{
  public class ApplicationInfoProvider: IApplicationInfoProvider
  {
    private readonly ILogger logger;
    private readonly IFileSystemTools fileSystem;

    public ApplicationInfoProvider(ILogger logger, IFileSystemTools fileSystem, string app = null)
    {
      this.logger = logger;
      this.fileSystem = fileSystem;
      this.App = app;
    }

    public string App { get; }

    public ApplicationInfo[] GetHostedApplications()
    {
      try
      {
        var executionPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        executionPath = Path.Combine(executionPath, "applications.json");
        if (!fileSystem.IsFileExists(executionPath))
        {
          // Any failure, including this missing-file exception or a read error, is caught below;
          // callers receive null rather than an exception.
          throw new BrinefenException("Can't find " + executionPath + " file.");
        }

        Log.Debug("Loading applications.json from {path}", executionPath);
        ApplicationInfo[] applicationInfos = fileSystem.ReadAllTextAs<ApplicationInfo[]>(executionPath);
        if (!String.IsNullOrEmpty(App))
        {
          // Both sides are trimmed, so App " worker " matches Name "worker". The result may be
          // empty when no name matches.
          applicationInfos = applicationInfos.Where(p => p.Name.Trim() == App.Trim()).ToArray();
        }

        logger.Information("Applications settings loaded {@applicationSettings}. Provided appName {app}", applicationInfos, App);
        return applicationInfos;
      }
      catch (Exception exception)
      {
        logger.Error(exception, "can't load applications settings.");
        return null;
      }
    }
  }
}
