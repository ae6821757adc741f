/*
 * Updates the installed servicing stack service in place from the directory this process runs in.
 * On start it stops that service, copies the running binaries over the service directory and
 * starts the service again. After any failure it retries the whole sequence. The work runs
 * synchronously inside StartAsync, so host startup blocks until the update succeeds or the retries
 * are exhausted.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Config;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Host
{
  [UsedImplicitly]
  public class SelfUpdaterService : IHostedService
  {
    private readonly ILogger logger;
    private readonly IEnvironment environment;
    private readonly IProcessTools processTools;
    private readonly IFileSystemTools fileSystem;
    private readonly IEndpointConfigService endpointConfig;

    public SelfUpdaterService(ILogger logger, IEnvironment environment, IProcessTools processTools, IFileSystemTools fileSystem,
                              IEndpointConfigService endpointConfig)
    {
      this.logger = logger;
      this.fileSystem = fileSystem;
      this.endpointConfig = endpointConfig;
      this.environment = environment;
      this.processTools = processTools;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
      logger.Information("Starting self update service...");
      endpointConfig.Initialize();
      Update();
      return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
      logger.Information("Stopping self update service...");
      return Task.CompletedTask;
    }

    /// <summary>
    /// Delays grow with retryCount: 1, 5, 10, 15 and 20 minutes after the first five failures; the
    /// sixth failure ends the loop, giving six attempts and 51 minutes of waiting in total.
    /// </summary>
    private void Update()
    {
      int retryCount = 0;
      while (true)
      {
        try
        {
          EnsureServicingStackServiceStopped();
          CopyBinaries();
          StartService();

          logger.Information("Servicing Stack Host update completed.");
          break;
        }
        catch (Exception err)
        {
          if (retryCount == 5)
          {
            logger.Fatal(err, "Critical fatal on servicing stack update.");
            // After the final failure the service is still started so it is not left stopped; the
            // result is only logged.
            StartService();
            break;
          }

          logger.Error(err, "Failed to run self updater");
          var minutes = retryCount * 5;
          minutes = minutes == 0 ? 1 : minutes;
          Thread.Sleep(TimeSpan.FromMinutes(minutes));
          retryCount++;
        }
      }
    }

    /// <summary>
    /// A false result is turned into an exception so the retry loop in Update handles it like any
    /// other failure.
    /// </summary>
    private void EnsureServicingStackServiceStopped()
    {
      if (!processTools.EnsureServiceStopped("com.syncromsp.servicingstack"))
      {
        throw new SelfUpdateServiceException("Can't stop com.syncromsp.servicingstack service");
      }
    }

    private void CopyBinaries()
    {
      // Source is the folder of the entry assembly, so the updater copies the files it was
      // launched from.
      var source = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
      var serviceDirPath = Path.Combine(environment.BrinefenMspRootPath, "servicingstack");

      logger.Information("Begin copy binaries form {source} to {target}", source, serviceDirPath);
      fileSystem.CopyDirectory(source, serviceDirPath, true);
      logger.Information("Copy binaries completed");
    }

    private bool StartService()
    {
      var startResult = processTools.EnsureServiceStarted("com.syncromsp.servicingstack");
      if (startResult)
      {
        logger.Information("Service servicing stack host service started");
        return startResult;
      }

      logger.Warning("Failed to start servicing stack host service");
      return startResult;
    }
  }
}
