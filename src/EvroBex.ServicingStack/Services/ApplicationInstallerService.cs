/*
 * Downloads, verifies and installs application packages, then records each installed version in
 * the servicing stack config. For each requested app, InstallApplications gets an archive in one
 * of two ways: by patching the stored copy of the current version with a downloaded binary delta,
 * or by a full download. It then checks the archive's embedded name, version and platform against
 * the request and passes it to InstallAppFromArchive. That method sends the servicing stack host
 * to the self-updater, replaces host apps in place with pre- and post-install commands, and
 * extracts other apps into a new versioned directory before restarting the apps listed for their
 * host. After an install returns, the archive is copied into app storage, where it becomes the
 * basis for the next delta, and the config entry decides whether a delta applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flurl.Http;
using Newtonsoft.Json;
using Octodiff.Core;
using Octodiff.Diagnostics;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.ServiceHost;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    /// <summary>
    /// Apart from injected services, the class holds no state of its own. The state its methods
    /// share is the config's Applications list and the archive copies under AppsStorage, which the
    /// delta path reads together.
    /// </summary>
    public class ApplicationInstallerService : IApplicationInstallerService
    {
        private readonly IApplicationVersionInfoExtractService applicationVersionInfoExtractService;
        private readonly ServicingStackEndpointClientFactory endpointFactory;
        private readonly IEnvironment environment;
        private readonly IFileSystemTools fileSystem;
        private readonly IInstallCommandsService installCommandsService;
        private readonly ILogger logger;
        private readonly IProcessTools processTools;
        private readonly SelfUpdaterService selfUpdaterService;
        private readonly IServicingStackConfigService servicingStackConfig;

        public ApplicationInstallerService(ILogger logger, 
            IEnvironment environment, 
            IFileSystemTools fileSystem, 
            IProcessTools processTools,
            IServicingStackConfigService servicingStackConfig,
            IInstallCommandsService installCommandsService,
            IApplicationVersionInfoExtractService applicationVersionInfoExtractService,
            SelfUpdaterService selfUpdaterService,
            ServicingStackEndpointClientFactory endpointFactory)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.environment = environment;
            this.processTools = processTools;
            this.installCommandsService = installCommandsService;
            this.servicingStackConfig = servicingStackConfig;
            this.selfUpdaterService = selfUpdaterService;
            this.endpointFactory = endpointFactory;
            this.applicationVersionInfoExtractService = applicationVersionInfoExtractService;
        }

        /// <summary>
        /// Each app is handled on its own: an exception from download, delta, metadata check or
        /// install is logged, and the loop moves on to the next app. Nothing is rethrown, so the
        /// returned task completes normally even if every app failed.
        /// </summary>
        public async Task InstallApplications(IEnumerable<PublicApplicationVersionInfo> applications)
        {
            foreach (var app in applications)
                try
                {
                    logger.Information("Install application {appName} {@application}", app.Name, app);

                    var newAppPath = await DownloadNewApplication(app);

                    // Runs before any install step, so a package whose embedded info differs from
                    // the request throws here and leaves disk and config untouched.
                    EnsureApplicationMetadataIsCorrect(newAppPath, app);

                    await InstallAppFromArchive(app, newAppPath, false);

                    logger.Fatal("Application {appName} updated to {version}", app.Name, app.Version);
                }
                catch (Exception e)
                {
                    logger.Fatal(e, "Failed to install application {@app}", app);
                }
        }

        /// <summary>
        /// The servicing stack host is matched by name before anything else, and its branch ignores
        /// applicationArchivePath because it downloads its own copy. isFirstInstall only decides
        /// whether running hosts get restarted.
        /// </summary>
        public async Task InstallAppFromArchive(PublicApplicationVersionInfo app, string applicationArchivePath,
            bool isFirstInstall)
        {
            if (app.Name == "servicingstackhost")
            {
                await InstallServicingStackHostIfNeeded(app);
                return;
            }

            var isSuccess = app.IsHost
                ? InstallHostApp(app, applicationArchivePath, isFirstInstall)
                : await InstallVersionApp(app, applicationArchivePath, isFirstInstall);

            // Both install branches return true or throw, so the copy runs whenever installation
            // returns. SafeInvoke keeps a failed copy from failing an install that already
            // happened, but without the copy the next update cannot use a delta.
            if (isSuccess)
                ActionExtensions.SafeInvoke(() =>
                {
                    // The stored name is just <name>.zip with no version, which is why
                    // TryToApplyDiffUpdate checks the config version before trusting it as the
                    // delta basis.
                    var copiedPath = Path.Combine(environment.AppsStorage, app.Name + ".zip");
                    fileSystem.CreateDirectoryIfNotExist(environment.AppsStorage);
                    fileSystem.DeleteFile(copiedPath);
                    fileSystem.CopyFile(applicationArchivePath, copiedPath, true);
                    logger.Information("Installation completed. Application copied from  {from} to {to}",
                        applicationArchivePath, copiedPath);
                }, "Copy application " + app.Name + " to app storage after installation");
        }

        /// <summary>
        /// Installs side by side under &lt;root&gt;/&lt;name&gt;/app-&lt;version&gt;, e.g. app
        /// "agent" version "2.3.1" goes to &lt;root&gt;/agent/app-2.3.1. An existing directory for
        /// the same version is deleted first, so a reinstall does not mix old and new files.
        /// </summary>
        private async Task<bool> InstallVersionApp(PublicApplicationVersionInfo app, string applicationArchivePath,
            bool isFirstInstall)
        {
            var versionDirectory = Path.Combine(environment.BrinefenMspRootPath, app.Name,
                string.Format("app-{0}", app.Version));

            logger.Information("Installing version {version} for app {appName} to {path} from {from}", app.Version,
                app.Name, versionDirectory, applicationArchivePath);

            fileSystem.DeleteDirectoryIfExist(versionDirectory);
            fileSystem.ExtractZipArchiveToDirectory(applicationArchivePath, versionDirectory, false);

            // The config is updated before the ready marker is written, so a directory holding the
            // marker already has its version recorded.
            UpdateServicingStackApplicationInfo(app);

            logger.Information("App {appName} version {version} to {path} from {from}", app.Version, app.Name,
                versionDirectory, applicationArchivePath);

            // The empty "ready" file is created only after extraction and the config update have
            // returned; if either throws, the directory is left without the marker.
            var markerPath = Path.Combine(versionDirectory, "ready");
            fileSystem.FileCreate(markerPath);
            logger.Warning("Ready marker created at path {path}", markerPath);

            // On a first install nothing from this app is running yet, so the restart step is
            // skipped.
            if (isFirstInstall) return true;

            var apps = GetAppsForCurrentHost(app.Name);

            // Each host named in applications.json is first asked through its endpoint to restart
            // its apps. If creating, initializing or calling the endpoint throws, the host's
            // service is stopped and started instead, and the loop continues with the next name.
            foreach (var appName in apps)
            {
                logger.Information("Going to restart app {app}", appName);
                try
                {
                    using var endpointClient = endpointFactory.Create(appName);
                    await endpointClient.Initialize();
                    await endpointClient.RestartAllApps();
                    endpointClient.Dispose();
                    continue;
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "Failed to send RestartAllApps to {name} host", appName);
                    HardRestartHostApp(appName);
                }
            }

            return true;
        }

        /// <summary>
        /// Hands the downloaded package to the self-updater, then waits 30 seconds. Reaching the
        /// error log after the delay means this process is still running after the updater ran.
        /// Exceptions are logged, not rethrown, so InstallAppFromArchive returns without the copy
        /// to app storage.
        /// </summary>
        private async Task InstallServicingStackHostIfNeeded(PublicApplicationVersionInfo applicationInfo)
        {
            try
            {
                logger.Information("!!! ServicingStackHost installation detected");

                // Goes through DownloadNewApplication, so this package can also come from a delta,
                // but it is not passed through the metadata check.
                var newAppPath = await DownloadNewApplication(applicationInfo);
                selfUpdaterService.UpdateServicingStackHost(newAppPath);

                await Task.Delay(TimeSpan.FromSeconds(30));
                logger.Error(
                    "ServicingStack app process still alive after 30 seconds after servicing host updater installation.");
            }
            catch (Exception exception)
            {
                logger.Fatal(exception, "Failed to install servicing stack host updater");
            }
        }

        /// <summary>
        /// Reads &lt;root&gt;/&lt;appName&gt;/applications.json and returns the Name of each entry.
        /// A missing file falls back to a single-element array holding appName, and so does any
        /// read or parse error, so the caller always has at least one host to restart.
        /// </summary>
        private string[] GetAppsForCurrentHost(string appName)
        {
            try
            {
                var applicationsFilePath = Path.Combine(environment.BrinefenMspRootPath, appName, "applications.json");
                if (!fileSystem.IsFileExists(applicationsFilePath))
                {
                    logger.Warning("can't find applications.json at {path}", applicationsFilePath);
                    return new[] {appName};
                }

                // If the file holds JSON null, DeserializeObject returns null and Select throws;
                // the catch below then turns that into the single-name fallback.
                var hostApps = JsonConvert
                    .DeserializeObject<ApplicationInfo[]>(fileSystem.ReadAllText(applicationsFilePath)).Select(p => p.Name)
                    .ToArray();

                logger.Information("Find apps {@apps} from applications.json at {hostappspath}", hostApps,
                    applicationsFilePath);
                return hostApps;
            }
            catch (Exception)
            {
                logger.Error("can't find app names for apphost {appName}", appName);
                return new[] {appName};
            }
        }

        /// <summary>
        /// The service name is a fixed prefix plus appName, e.g. "agent" becomes
        /// "&lt;prefix&gt;.agent". Errors are logged and swallowed so the restart loop can go on to
        /// the next host.
        /// </summary>
        private void HardRestartHostApp(string appName)
        {
            try
            {
                var serviceName = "com.syncromsp." + appName;
                logger.Information("Hard restarting {appName}", appName);
                processTools.EnsureServiceStopped(serviceName);
                processTools.EnsureServiceStarted(serviceName);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failed to hard restart {appName}", appName);
            }
        }

        /// <summary>
        /// Tries the delta path first and treats a null or empty result as "no delta". It then
        /// falls back to a full download from AppUrl, returning the local path Flurl wrote the file
        /// to.
        /// </summary>
        private async Task<string> DownloadNewApplication(PublicApplicationVersionInfo app)
        {
            var newAppPath = await TryToApplyDiffUpdate(app);
            if (!string.IsNullOrEmpty(newAppPath)) return newAppPath;

            var downloadFilePath = Path.Combine(new[] {environment.DownloadPath});

            fileSystem.CreateDirectoryIfNotExist(downloadFilePath);
            fileSystem.DeleteDirectoryIfExist(downloadFilePath);

            logger.Information("Downloading app from {source} to {target}", app.AppUrl, downloadFilePath);

            newAppPath = await app.AppUrl.DownloadFileAsync(environment.DownloadPath);

            logger.Information("Downloaded app from {source} to {target}", app.AppUrl, newAppPath);
            return newAppPath;
        }

        /// <summary>
        /// A delta applies only when the config has an entry for this app and its Version equals
        /// DeltaWithVersion. For example, with 1.4.0 installed and a delta built against 1.4.0 it
        /// patches; with 1.3.0 installed it returns null. Any exception, such as a missing stored
        /// archive, a failed download or a hash mismatch, also returns null, so the caller does a
        /// full download.
        /// </summary>
        private async Task<string> TryToApplyDiffUpdate(PublicApplicationVersionInfo newAppVersion)
        {
            try
            {
                var currentAppVersion = servicingStackConfig.Applications.FirstOrDefault(p => p.Name == newAppVersion.Name);
                if (currentAppVersion == null)
                {
                    logger.Information("Cant find current installed version for app {appName}", newAppVersion.Name);
                    return null;
                }

                if (currentAppVersion.Version != newAppVersion.DeltaWithVersion)
                {
                    logger.Information("Cant apply delta for version {newVersion} for current version {currentVersion} for {app}",
                        newAppVersion.DeltaWithVersion, currentAppVersion.Version, newAppVersion.Name);
                    return null;
                }

                var currentAppPath = Path.Combine(environment.AppsStorage, newAppVersion.Name + ".zip");


                // Patching reads a working copy in DownloadPath rather than the archive in
                // AppsStorage, so the stored basis is neither held open nor changed.
                var workingCurrentAppPath = Path.Combine(environment.DownloadPath, newAppVersion.Name + ".zip");
                fileSystem.DeleteFile(workingCurrentAppPath);
                fileSystem.CopyFile(currentAppPath, workingCurrentAppPath, true);

                logger.Information("Copied current app from {from} to working diff path {to}", currentAppPath,
                    workingCurrentAppPath);
                var diffPath = await newAppVersion.DeltaUrl.DownloadFileAsync(environment.DownloadPath);
                logger.Information("Diff path downloaded {diffPath}", diffPath);

                // The output name carries the new version, e.g. "agent-2.4.0.zip", so it is
                // distinct from the working basis named just "agent.zip".
                var resultFilePath = Path.Combine(environment.DownloadPath,
                    $"{newAppVersion.Name}-{newAppVersion.Version}.zip");

                // With SkipHashCheck false, Octodiff checks the basis against the hash recorded in
                // the delta. A basis different from the one the delta was built from throws, and
                // the catch below turns that into a full download.
                var applier = new DeltaApplier {SkipHashCheck = false};
                await using var basisStream =
                    new FileStream(workingCurrentAppPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                await using var deltaStream = new FileStream(diffPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // FileMode.Create truncates any earlier result file of the same name instead of
                // failing.
                await using var newFileStream = new FileStream(resultFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

                applier.Apply(basisStream, new BinaryDeltaReader(deltaStream, new ConsoleProgressReporter()),
                    newFileStream);

                fileSystem.DeleteFile(diffPath);
                fileSystem.DeleteFile(workingCurrentAppPath);

                logger.Information("delta applied. Result file at path {result}", resultFilePath);
                return resultFilePath;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failed to apply diff update for app {@newAppVersion}", newAppVersion);
                return null;
            }
        }

        /// <summary>
        /// Compares Version, Name and Platform read from the archive with the requested values. Any
        /// mismatch throws ApplicationException, which InstallApplications catches and logs for
        /// that app.
        /// </summary>
        private void EnsureApplicationMetadataIsCorrect(string applicationArchivePath,
            PublicApplicationVersionInfo targetAppInfo)
        {
            var extractedAppInfo = applicationVersionInfoExtractService.ExtractApplicationVersionInfo(applicationArchivePath);

            if (extractedAppInfo.Version != targetAppInfo.Version || extractedAppInfo.Name != targetAppInfo.Name ||
                extractedAppInfo.Platform != targetAppInfo.Platform)
                // не сходится
                throw new ApplicationException(
                    $"Downloaded app version info ({targetAppInfo}) different from requested ({extractedAppInfo})");
        }

        /// <summary>
        /// Replaces a host app in place. Pre-install commands run before the directory is touched,
        /// and post-install commands run after extraction with the target path. A throwing command
        /// propagates, stopping the install before the config is updated.
        /// </summary>
        private bool InstallHostApp(PublicApplicationVersionInfo app, string applicationArchivePath,
            bool isFirstInstall)
        {
            var installCommands = applicationVersionInfoExtractService.ExtractInstallCommands(applicationArchivePath);

            var preInstallCommands = installCommands.Where(p => p.Stage == InstallCommandStage.PreInstall).ToArray();
            var postInstallCommands = installCommands.Where(p => p.Stage == InstallCommandStage.PostInstall).ToArray();

            foreach (var cmd in preInstallCommands) installCommandsService.InvokePreInstallCommand(cmd);

            var hostApplicationDirectoryPath = Path.Combine(environment.BrinefenMspRootPath, app.Name);

            // A path ending in "host" loses that suffix, e.g. app "agenthost" installs into
            // <root>/agent rather than <root>/agenthost.
            if (hostApplicationDirectoryPath.EndsWith("host"))
                hostApplicationDirectoryPath = hostApplicationDirectoryPath[..^4];

            CleanupHostDirectory(hostApplicationDirectoryPath);

            ExtractHostAppToTargetDirectory(applicationArchivePath, hostApplicationDirectoryPath);

            foreach (var cmd in postInstallCommands)
                installCommandsService.InvokePostInstallCommand(hostApplicationDirectoryPath, cmd);

            UpdateServicingStackApplicationInfo(app);

            return true;
        }

        /// <summary>
        /// Extracts into a sibling "&lt;archive&gt;_unzipped" scratch directory and copies it over
        /// the target with overwrite on, then deletes the scratch directory. Deleting it first
        /// keeps leftovers from an earlier run out of the copy.
        /// </summary>
        private void ExtractHostAppToTargetDirectory(string applicationArchivePath, string targetPath)
        {
            logger.Information("Extracting host app archive from {applicationArchivePath} to {targetPath}",
                applicationArchivePath, targetPath);
            var unzippedAppDirectory = applicationArchivePath + "_unzipped";

            logger.Information("Unzip app archive from {applicationArchivePath} to {pathUnzippedArchive}",
                applicationArchivePath, unzippedAppDirectory);
            fileSystem.DeleteDirectoryIfExist(unzippedAppDirectory);
            fileSystem.ExtractZipArchiveToDirectory(applicationArchivePath, unzippedAppDirectory, false);

            logger.Information("Unzip app archive from {applicationArchivePath} to {applicationArchivePath}",
                applicationArchivePath, unzippedAppDirectory);
            fileSystem.CopyDirectory(unzippedAppDirectory, targetPath, true);

            fileSystem.DeleteDirectoryIfExist(unzippedAppDirectory);
        }

        /// <summary>
        /// A missing target is only created. Otherwise the files GetFilesFromDir returns are
        /// deleted one by one, and a file that cannot be deleted is logged and skipped. Of the
        /// subdirectories, only "meta" is removed.
        /// </summary>
        private void CleanupHostDirectory(string targetPath)
        {
            if (!fileSystem.IsDirectoryExists(targetPath))
            {
                logger.Information("Target directory {targetPath} not exists. Creating...", targetPath);
                fileSystem.CreateDirectoryIfNotExist(targetPath);
                return;
            }

            logger.Information("Cleaning up target directory {targetPath}", targetPath);

            var filesToDelete = fileSystem.GetFilesFromDir(targetPath);

            foreach (var fileName in filesToDelete)
                try
                {
                    // удаляем файлы
                    var filePath = Path.Combine(targetPath, fileName);
                    // Path.Combine returns fileName unchanged when it is already an absolute path,
                    // so this works whether the listing returns names or full paths.
                    fileSystem.DeleteFile(filePath);

                    logger.Information("File deleted {filePath}", filePath);
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Can't delete file {fileName}", fileName);
                }

            // Удаляем папку "meta" модуля. Иначе старые данные могут повредить обновление
            var metaFolder = Path.Combine(targetPath, "meta");
            fileSystem.DeleteDirectoryIfExist(metaFolder);
        }

        /// <summary>
        /// Replaces the entry whose Name matches, or appends one, then saves. The stored Version is
        /// what the next TryToApplyDiffUpdate compares against DeltaWithVersion, so skipping this
        /// would block or mismatch future deltas.
        /// </summary>
        private void UpdateServicingStackApplicationInfo(PublicApplicationVersionInfo app)
        {
            var appInfoFromSettingsIndex = servicingStackConfig.Applications.FindIndex(p => p.Name == app.Name);
            if (appInfoFromSettingsIndex > -1)
            {
                servicingStackConfig.Applications[appInfoFromSettingsIndex] = app;
            }
            else
            {
                var newAppList = new List<PublicApplicationVersionInfo>(servicingStackConfig.Applications) {app};
                servicingStackConfig.Applications = newAppList.ToList();
            }

            servicingStackConfig.Save();

            logger.Information("ServicingService settings updated: {@settings}", servicingStackConfig);
        }
    }
}
