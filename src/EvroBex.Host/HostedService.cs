/*
 * Runs the host's startup sequence inside the .NET generic host. It starts the application handler
 * and routes the endpoint service's restart requests to that handler. Only when the updater flag
 * is set, it also installs preloaded applications, starts update lookup, script setup and self
 * resource monitoring, backs up a matching host.zip and consumes a migration marker file.
 * StartAsync awaits each step in turn, so a step that throws stops every later one; only the
 * backup and the marker check catch their own exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.IO;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;
using EvroBex.Host.Services;

namespace EvroBex.Host;

public class HostedService : IHostedService
{
    private readonly ILogger logger;
    private readonly IEnvironment environment;
    private readonly IFileSystemTools fileSystemTools;
    private readonly IUpdateLookupService updateLookupService;
    private readonly IApplicationInfoTools applicationInfoTools;
    private readonly IApplicationHandlerService applicationHandlerService;
    private readonly IBrinefenScriptsSetupService brinefenScriptsSetupService;
    private readonly ISelfResourceMonitorService selfResourceMonitorService;
    private readonly IApplicationInstallerService applicationInstallerService;
    private readonly Core.Services.IApplicationVersionInfoExtractService infoExtractService;
    private readonly EndpointService endpointService;
    private readonly Options options;

    public HostedService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools,
        IUpdateLookupService updateLookupService,
        IApplicationInfoTools applicationInfoTools,
        IApplicationHandlerService applicationHandlerService,
        IBrinefenScriptsSetupService brinefenScriptsSetupService,
        ISelfResourceMonitorService selfResourceMonitorService,
        IApplicationInstallerService applicationInstallerService,
        Core.Services.IApplicationVersionInfoExtractService infoExtractService,
        EndpointService endpointService,
        Options options
    )
    {
        this.logger = logger;
        this.environment = environment;
        this.fileSystemTools = fileSystemTools;
        this.updateLookupService = updateLookupService;
        this.applicationInfoTools = applicationInfoTools;
        this.applicationHandlerService = applicationHandlerService;
        this.brinefenScriptsSetupService = brinefenScriptsSetupService;
        this.selfResourceMonitorService = selfResourceMonitorService;
        this.applicationInstallerService = applicationInstallerService;
        this.infoExtractService = infoExtractService;
        this.endpointService = endpointService;
        this.options = options;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.Information("Brinefen Host starting");

        // Installation is awaited to completion before the application handler is started.
        if (options.Updater)
        {
            await applicationInstallerService.EnsurePreloadedApplicationsAreInstalled();
        }

        await applicationHandlerService.Start();

        // The handler is attached before Initialize, so it is already in place once the endpoint
        // is set up. It blocks the raising thread until RestartApp finishes, and an exception from
        // RestartApp is rethrown to whoever raised the event.
        endpointService.RestartAppRequested += (_, message) => applicationHandlerService.RestartApp(message.AppName).GetAwaiter().GetResult();
        await endpointService.Initialize();

        if (options.Updater)
        {
            await updateLookupService.Start();

            brinefenScriptsSetupService.Initialize();
            selfResourceMonitorService.Initialize();

            await BackupHostUpdatePackageIfNeeded();

            CheckMigrationMarker();
        }

        logger.Information("Brinefen Host started");
    }

    /// <summary>
    /// Treats a file named migration-completed in the download folder as a one-time signal. If the
    /// file is present it is logged and deleted, so later starts do not report it again. Any
    /// exception is logged and swallowed, so startup continues.
    /// </summary>
    private void CheckMigrationMarker()
    {
        try
        {
            var markerPath = Path.Combine(environment.DownloadPath, "migration-completed");
            if (!fileSystemTools.IsFileExists(markerPath))
                return;

            logger.Fatal("Migration successfully completed");
            fileSystemTools.DeleteFile(markerPath);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to check migration marker");
        }
    }

    /// <summary>
    /// Moves DownloadPath/host.zip into AppsStorage, overwriting a previous copy, but only when the
    /// archive's version equals the running version. A missing file or a version mismatch ends the
    /// loop at once without a retry.
    /// </summary>
    private async Task BackupHostUpdatePackageIfNeeded()
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                logger.Information("Backup host update service");

                string zipPath = Path.Combine(environment.DownloadPath, "host.zip");
                if (!fileSystemTools.IsFileExists(zipPath))
                {
                    logger.Information("Can't find host zip at {path}", zipPath);
                    break;
                }

                var zipInfo = infoExtractService.ExtractApplicationVersionInfoFromArchive(zipPath);
                var currentVersion = await applicationInfoTools.GetCurrentApplicationVersionAsync();

                // A null archive info gives a null version, which counts as a mismatch unless the
                // current version is also null.
                if (zipInfo?.Version != currentVersion)
                {
                    logger.Warning("Ignore backup host.zip because current version {currentVersion} different from host version {hostVersion}", currentVersion, zipInfo?.Version);
                    break;
                }

                var dest = Path.Combine(environment.AppsStorage, "host.zip");
                fileSystemTools.MoveFile(zipPath, dest, true);
                logger.Fatal("Host.zip backup created for version {version} to {dest} from {src}", currentVersion, dest, zipPath);
                break;
            }
            catch (Exception ex)
            {
                // The compare uses the value before the increment. Failures seen with attempt 0 to
                // 3 each wait 15 seconds and retry. The fifth failure (attempt 4) logs an error
                // and gives up, so there are at most five tries and about one minute of waiting.
                if (attempt++ > 3)
                {
                    logger.Error(ex, "Failed to backup host version");
                    return;
                }

                logger.Warning(ex, "Failed to backup host version");
                // The delay does not use the startup cancellation token, so StartAsync always
                // waits the full 15 seconds.
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        }
    }

    /// <summary>
    /// The cancellation token is not used.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        applicationHandlerService.Stop();
        return Task.CompletedTask;
    }
}
