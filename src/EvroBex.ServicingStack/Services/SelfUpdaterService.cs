/*
 * Installs and later removes helper services next to the host. UpdateServicingStackHost clears a
 * fixed folder under the root path, extracts the downloaded archive into it, copies the launch
 * daemon plist from that tree's meta folder into /Library/LaunchDaemons and starts that service.
 * The two cleanup methods look a named service up, try to stop it, and delete its folder. Update
 * failures are logged and rethrown, while cleanup failures are only logged. The updater's service
 * name and folder name appear in both setup and cleanup and must stay identical.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;
using EvroBex.Contracts;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class SelfUpdaterService
    {
        private readonly IEnvironment environment;
        private readonly IFileSystemTools fileSystem;
        private readonly ILogger logger;
        private readonly IProcessTools processTools;

        public SelfUpdaterService(ILogger logger, IEnvironment environment, IProcessTools processTools, IFileSystemTools fileSystem)
        {
            this.environment = environment;
            this.logger = logger;
            this.processTools = processTools;
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// The order matters: the folder is emptied before extraction so no files from an earlier
        /// update remain, and setup reads the plist from the freshly extracted tree.
        /// </summary>
        public void UpdateServicingStackHost(string downloadedArchivePath)
        {
            try
            {
                var updaterPath = PrepareHostUpdatingDir();
                ExtractServicingStackHostToUpdaterPath(downloadedArchivePath, updaterPath);
                SetupServicingStackHostUpdaterService(updaterPath);

                // This success message is logged whenever setup did not throw, including when the
                // service start only produced a warning.
                logger.Information("Servicing stack host updater installed successfully. Waiting for stopping service stack...");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to initialize servicing stack host updating");
                // Rethrown after logging so the caller learns the update could not be set up.
                throw;
            }
        }

        /// <summary>
        /// Meant to run after an update has finished; it does nothing beyond a log line when no
        /// service with this name is listed.
        /// </summary>
        public void CleanupUpdateServiceIfNeeded()
        {
            try
            {
                var serviceName = "com.syncromsp.servicingstackupdater";
                // A null service list is treated the same as the service not being found.
                var service = processTools.GetServices()?.FirstOrDefault(p => p.Name == serviceName);
                if (service is null)
                {
                    logger.Information("Servicing Stack Host Update Service not found");
                    return;
                }

                logger.Information("Found running servicing stack host updater service");

                logger.Information("Stopping servicing stack host updater service");
                // A failed stop only warns; the folder is still deleted afterwards.
                if (!processTools.EnsureServiceStopped(serviceName))
                    logger.Warning("Can't stop servicing stack host update process {processName}", serviceName);

                // Must match the path built in PrepareHostUpdatingDir, or the extracted updater is
                // left behind.
                var updaterPath = Path.Combine(environment.BrinefenMspRootPath, "servicingstack.hostupdater");

                logger.Information("Removing servicing stack host updater service");
                fileSystem.DeleteDirectoryIfExist(updaterPath);
                logger.Information("Servicing stack host updater service removed");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to cleanup servicing stack host update service");
            }
        }

        /// <summary>
        /// Same stop-then-delete sequence as CleanupUpdateServiceIfNeeded, applied to the migration
        /// service and its own folder.
        /// </summary>
        public void CleanupMigrationServiceIfNeeded()
        {
            try
            {
                var serviceName = "com.syncromsp.migration";
                var service = processTools.GetServices()?.FirstOrDefault(p => p.Name == serviceName);
                if (service is null)
                {
                    logger.Information("Migration Service not found");
                    return;
                }

                logger.Information("Found running migration service");

                logger.Information("Stopping migration service");
                if (!processTools.EnsureServiceStopped(serviceName))
                    logger.Warning("Can't stop migration service process {processName}", serviceName);

                var migrationPath = Path.Combine(environment.BrinefenMspRootPath, "servicingstack.migration");

                logger.Information("Removing migration service");
                fileSystem.DeleteDirectoryIfExist(migrationPath);
                logger.Information("migration service removed");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to cleanup migration service");
            }
        }

        private string PrepareHostUpdatingDir()
        {
            var path = Path.Combine(environment.BrinefenMspRootPath, "servicingstack.hostupdater");
            logger.Information("Prepare servicing stack updater path: {path}", path);
            // Returns the path even if nothing was there to delete; the extraction step then
            // creates the contents.
            fileSystem.DeleteDirectoryIfExist(path);

            return path;
        }

        private void ExtractServicingStackHostToUpdaterPath(string archivePath, string targetPath)
        {
            logger.Information("Extracting servicing stack host to updater path {path} from {form}", targetPath, archivePath);
            fileSystem.ExtractZipArchiveToDirectory(archivePath, targetPath, false);
        }

        private void SetupServicingStackHostUpdaterService(string updaterPath)
        {
            var serviceName = "com.syncromsp.servicingstackupdater";
            // The archive must carry the plist at meta/<serviceName>.plist inside the extracted
            // folder.
            var sourceLaunchDaemonPath = Path.Combine(updaterPath, "meta", $"{serviceName}.plist");
            var destLaunchDaemonPath = $"/Library/LaunchDaemons/{serviceName}.plist";

            logger.Information("Coping updater plist from {sourcePath} to {targetPath}", sourceLaunchDaemonPath, destLaunchDaemonPath);

            // A missing plist throws, which aborts UpdateServicingStackHost before anything is
            // copied or started.
            if (!fileSystem.IsFileExists(sourceLaunchDaemonPath))
                throw new BrinefenException("Can't fund com.syncromsp.servicingstackupdater.plist file in update for servicingstack");

            fileSystem.DeleteDirectoryIfExist(destLaunchDaemonPath);
            // Copies with overwrite enabled, so a plist left from an earlier install is replaced.
            fileSystem.CopyFile(sourceLaunchDaemonPath, destLaunchDaemonPath, true);

            logger.Information("Starting service {serviceName}", serviceName);
            var startResult = processTools.EnsureServiceStarted(serviceName);

            // A failed start is logged as a warning, not thrown, so the update call still
            // completes normally.
            if (startResult)
                logger.Information("Updater service successfully started");
            else
                logger.Warning("Updater service failed to start");
        }
    }
}
