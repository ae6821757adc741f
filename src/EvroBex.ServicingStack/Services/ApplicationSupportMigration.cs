/*
 * Migrates a macOS install from /Applications and /usr/local/var/BrinefenMSP into
 * /Library/Application Support/BrinefenMSP. Without the "-m" argument, the entry method only
 * checks where the running assembly lives. If the assembly is outside the target folder, it
 * registers and starts a launchd job whose plist points at this assembly. With "-m", it runs a
 * fixed chain of steps: copy settings and app resources, fetch version info, download and extract
 * the host and app, swap the legacy launchd services for the new one, then delete the legacy
 * folders. Every step shares the file-system, process and config services and the logger created
 * in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Serilog;
using Serilog.Core;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core;
using EvroBex.Core.Config;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class ApplicationSupportMigration
    {
        /// <summary>
        /// Set once in the constructor and shared by every step; the config services supply the
        /// update server URL and device UUID used when fetching version info.
        /// </summary>
        private readonly ILogger logger;
        private readonly IFileSystemTools fileSystem;
        private readonly IProcessTools processTools;
        private readonly IEndpointConfigService endpointConfig;
        private readonly IDeviceConfigService deviceConfig;

        /// <summary>
        /// The config services are initialized with Logger.None because the real logger is built
        /// afterwards and its Rollbar sink needs those same services, so this order cannot be
        /// reversed.
        /// </summary>
        public ApplicationSupportMigration()
        {
            this.fileSystem = FileSystemTools.Default;
            this.processTools = MacOsProcessTools.Default;
            this.processTools.Initialize();
            this.endpointConfig = new EndpointConfigService(Logger.None, LegacyEnvironment.Default, this.fileSystem);
            this.endpointConfig.Initialize();
            this.deviceConfig = new DeviceConfigService(Logger.None, LegacyEnvironment.Default, this.fileSystem);
            this.deviceConfig.Initialize();
            var servicingStackConfig = new ServicingStackConfigService(Logger.None, LegacyEnvironment.Default, this.fileSystem);
            servicingStackConfig.Initialize();

            // The file sink rolls daily, caps each file at 1 GiB (1024 * 1024 * 1024 bytes) and
            // keeps at most 31 files.
            this.logger = new LoggerConfiguration()
                .WriteTo.ColoredConsole(
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}")
                .WriteTo.File(
                    "/tmp/brinefen.migration.log",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .WriteTo.BrinefenRollbar("migration", "servicingstack", servicingStackConfig, deviceConfig, endpointConfig)
                .MinimumLevel.Information()
                .CreateLogger();
        }

        /// <summary>
        /// Loops until a step succeeds, so it only returns normally. It returns true after a "-m"
        /// migration or after the migration job is started, and false when the assembly already
        /// runs from the target folder. Failed attempts 1, 2 and 3 wait 1, 2 and 3 minutes. Attempt
        /// 4 waits one hour and resets the counter, so the cycle then starts again at a one-minute
        /// wait.
        /// </summary>
        public async Task<bool> CheckAndMigrationToApplicationSupportIfNeeded(string[] args)
        {
            var attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    if (args.Contains("-m"))
                    {
                        await this.MigrateToApplicationSupport();
                        return true;
                    }

                    return await this.CheckAndRunMigrationProcess();
                }
                catch (Exception e)
                {
                    if (attempt < 4)
                    {
                        this.logger.Error(e, "Failed to migrate to application support folder");
                        await Task.Delay(TimeSpan.FromMinutes(attempt));
                    }
                    else
                    {
                        this.logger.Error(e, "Failed to migrate to application support folder 3 times.");
                        // Reset to 0 because the counter is incremented at the top of the loop, so
                        // the next try is attempt 1 again.
                        attempt = 0;
                        await Task.Delay(TimeSpan.FromHours(1));
                    }
                }
            }
        }

        /// <summary>
        /// Compares the directory of the executing assembly with the target prefix to decide
        /// whether migration is still needed.
        /// </summary>
        private async Task<bool> CheckAndRunMigrationProcess()
        {
            var targetPath = Path.Combine("/Library", "Application Support", "BrinefenMSP");
            var executionAssembly = Assembly.GetExecutingAssembly().Location;
            var executionDir = Path.GetDirectoryName(executionAssembly);

            this.logger.Information("Updater execution path: {path}", executionDir);

            if (!executionDir.StartsWith(targetPath))
            {
                logger.Warning("registration and run migration service");
                // The plist comes from the meta folder beside the running assembly. The %APPPATH%
                // placeholder is replaced with the full assembly path before launchd loads the
                // file.
                var sourcePlistPath = Path.Combine(executionDir, "meta", "com.syncromsp.migration.plist");
                var targetPlistPath = "/Library/LaunchDaemons/com.syncromsp.migration.plist";
                this.fileSystem.CopyFile(sourcePlistPath, targetPlistPath, true);
                var plistContent = await this.fileSystem.ReadAllTextAsync(targetPlistPath);
                plistContent = plistContent.Replace("%APPPATH%", executionAssembly);
                await this.fileSystem.WriteAllTextAsync(targetPlistPath, plistContent);
                // Each command result is logged by ExecAndLog and not checked here, so the method
                // returns true even if launchctl reports an error.
                this.ExecAndLog("chown root com.syncromsp.migration.plist", "/Library/LaunchDaemons");
                this.ExecAndLog("launchctl load com.syncromsp.migration.plist", "/Library/LaunchDaemons");
                this.ExecAndLog("launchctl start com.syncromsp.migration", "/Library/LaunchDaemons");
                this.logger.Information("Migration service started.");
                return true;
            }

            this.logger.Information("Migration to application support not required.");
            return false;
        }

        /// <summary>
        /// The order matters. Settings and resources are copied before the legacy folders are
        /// deleted in the last step. The legacy servicingstack daemon is stopped and its plist
        /// removed before the new plist is copied to the same LaunchDaemons path. An exception from
        /// any step ends the chain, and the caller's retry loop runs it again.
        /// </summary>
        private async Task MigrateToApplicationSupport()
        {
            logger.Information("Checking migration to application support");
            var targetPath = Path.Combine("/Library", "Application Support", "BrinefenMSP");

            this.logger.Warning("Application migration started");

            this.ConfigurationFilesMigration(targetPath);
            this.PrepareSupportApplicationFolderFormExistingArtifacts(targetPath);
            var applicationInfo = await this.DownloadApplicationInfo();
            await this.DownloadAndInstallServicingStackHost(targetPath, applicationInfo);
            await this.DownloadAndInstallServicingStackApp(targetPath, applicationInfo);
            await this.StopAndRemoveLegacyServices();
            await this.RegisterAndRunNewServicingStack();
            await this.RemoveLegacyArtifacts();

            this.logger.Fatal("Application migration completed");
        }

        /// <summary>
        /// Any failure here propagates to the caller's retry loop; the resource copies in the next
        /// step log their failures instead.
        /// </summary>
        private void ConfigurationFilesMigration(string targetPath)
        {
            var dataPath = Path.Combine(targetPath, "data", "settings");
            this.fileSystem.CreateDirectoryIfNotExist(dataPath);
            this.logger.Information("Created data path at: {dataPath}", dataPath);

            var settingsPath = Path.Combine("/usr", "local", "var", "BrinefenMSP", "settings");
            this.fileSystem.CopyDirectory(settingsPath, dataPath, true);

            this.logger.Information(
                "Copied settings from {source} to {targetPath}",
                settingsPath,
                dataPath);
        }

        /// <summary>
        /// targetPath is narrowed to the new bundle's Contents folder. Each local helper catches
        /// and logs its own exception, so a missing directory or file does not stop the other
        /// copies or the migration.
        /// </summary>
        private void PrepareSupportApplicationFolderFormExistingArtifacts(string targetPath)
        {
            targetPath = Path.Combine(targetPath, "BrinefenMSP.app", "Contents");
            var sourcePath = "/Applications/BrinefenMSP.app/Contents".NormalizePath();

            void CopyAppDirectory(string dirName)
            {
                try
                {
                    var fromDir = Path.Combine(sourcePath, dirName);
                    var toDir = Path.Combine(targetPath, dirName);
                    this.fileSystem.CopyDirectory(fromDir, toDir, true);
                    this.logger.Information("Copy application resource dir from {source} to {target}", fromDir, toDir);
                }
                catch (Exception e)
                {
                    this.logger.Warning(e, "failed to copy app directory {name}", dirName);
                }
            }

            void CopyAppFile(string fileName)
            {
                try
                {
                    var sourceFile = Path.Combine(sourcePath, fileName);
                    var targetFile = Path.Combine(targetPath, fileName);
                    this.fileSystem.CopyFile(sourceFile, targetFile, true);
                    this.logger.Information(
                        "Copy application resource file from {source} to {target}",
                        sourceFile,
                        targetFile);
                }
                catch (Exception e)
                {
                    this.logger.Warning(e, "failed to copy resource {name}", fileName);
                }
            }

            this.fileSystem.CreateDirectoryIfNotExist(targetPath);
            CopyAppDirectory("Resources");
            CopyAppDirectory("Frameworks");
            // Path.Combine keeps the slash, so this copies the nested MacOS/syncroclr folder to
            // the same relative place.
            CopyAppDirectory("MacOS/syncroclr");
            CopyAppFile("Info.plist");
            CopyAppFile("entitlements.plist");
        }

        /// <summary>
        /// Extracts into Contents/MacOS/servicingstack of the new bundle. First throws if the
        /// version list has no entry named "servicingstackhost", and that exception triggers the
        /// caller's retry. The downloaded zip is deleted once extraction is done.
        /// </summary>
        private async Task DownloadAndInstallServicingStackHost(
            string targetPath,
            ApplicationVersionInfo[] applicationInfoList)
        {
            var dataPath = Path.Combine(targetPath, "data", "downloads");
            targetPath = Path.Combine(targetPath, "BrinefenMSP.app", "Contents", "MacOS", "servicingstack");
            var ssHostInfo = applicationInfoList.First(p => p.Name == "servicingstackhost");
            this.logger.Information("Downloading host.zip from {from} to {to}", ssHostInfo.AppUrl, dataPath);
            // Flurl saves the file into the downloads folder and returns the local path of the
            // saved file.
            var downloadedPath = await ssHostInfo.AppUrl.DownloadFileAsync(dataPath);
            logger.Information("download completed: {result}", downloadedPath);
            this.logger.Information("extracting servicingstack host from {from} to {to}", downloadedPath, targetPath);
            this.fileSystem.ExtractZipArchiveToDirectory(downloadedPath, targetPath, true);
            this.logger.Information("host extracted");
            fileSystem.DeleteFile(downloadedPath);
            this.logger.Information("downloaded file deleted {path}", downloadedPath);
        }

        /// <summary>
        /// Installs into a versioned subfolder. For example, Version "1.2.3" extracts to
        /// .../MacOS/servicingstack/app-1.2.3. First throws if no entry is named "servicingstack".
        /// </summary>
        private async Task DownloadAndInstallServicingStackApp(
            string targetPath,
            ApplicationVersionInfo[] applicationInfoList)
        {
            var dataPath = Path.Combine(targetPath, "data", "downloads");
            targetPath = Path.Combine(targetPath, "BrinefenMSP.app", "Contents", "MacOS", "servicingstack");
            var ssAppInfo = applicationInfoList.First(p => p.Name == "servicingstack");
            targetPath = Path.Combine(targetPath, $"app-{ssAppInfo.Version}");
            this.logger.Information(
                "Downloading servicingstack app from {from} to {to}",
                ssAppInfo.AppUrl,
                dataPath);
            var downloadedPath = await ssAppInfo.AppUrl.DownloadFileAsync(dataPath);
            this.logger.Information("Servicingstack app downloaded {to}", downloadedPath);
            this.logger.Information("extracting app from {from} to {to}", downloadedPath, targetPath);
            this.fileSystem.ExtractZipArchiveToDirectory(downloadedPath, targetPath, false);
            logger.Information("app extracted");
        }

        /// <summary>
        /// The UI agent is unloaded as the current user because it lives in LaunchAgents. The three
        /// daemons are stopped through the process tools. Only then are their plists removed,
        /// together with the data/logs folder under the new location.
        /// </summary>
        private async Task StopAndRemoveLegacyServices()
        {
            logger.Warning("Stopping and removing legacy services");

            await this.processTools.CreateProcessAndGetOutputAsync(
                "launchctl unload com.syncromsp.ui.plist",
                "/Library/LaunchAgents",
                this.processTools.GetCurrentUser());

            this.processTools.EnsureServiceStopped("com.syncromsp.svc");
            this.processTools.EnsureServiceStopped("com.syncromsp.logdumper");
            this.processTools.EnsureServiceStopped("com.syncromsp.servicingstack");

            this.ExecAndLog("rm com.syncromsp.ui.plist", "/Library/LaunchAgents");
            this.ExecAndLog("rm com.syncromsp.svc.plist", "/Library/LaunchDaemons");
            this.ExecAndLog("rm com.syncromsp.logdumper.plist", "/Library/LaunchDaemons");
            this.ExecAndLog("rm com.syncromsp.servicingstack.plist", "/Library/LaunchDaemons");
            this.ExecAndLog("rm -rf \"/Library/Application Support/BrinefenMSP/data/logs\"", string.Empty);
        }

        /// <summary>
        /// Runs last, after the new service is registered, so the legacy bundle and data stay on
        /// disk until every earlier step has succeeded.
        /// </summary>
        private async Task RemoveLegacyArtifacts()
        {
            this.ExecAndLog("rm -rf /usr/local/var/BrinefenMSP", string.Empty);
            this.ExecAndLog("rm -rf /Applications/BrinefenMSP.app", string.Empty);
        }

        /// <summary>
        /// The plist comes from the meta folder of the host extracted by
        /// DownloadAndInstallServicingStackHost, so that step must run first.
        /// </summary>
        private async Task RegisterAndRunNewServicingStack()
        {
            logger.Warning("registration new servicing stack service");

            this.fileSystem.CopyFile(
                "/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS/"
                + "servicingstack/meta/com.syncromsp.servicingstack.plist",
                "/Library/LaunchDaemons/com.syncromsp.servicingstack.plist",
                true);

            // Resets all privacy (TCC) permissions recorded for the org.syncromsp bundle
            // identifier.
            this.ExecAndLog("tccutil reset All org.syncromsp");
            this.ExecAndLog("chown root /Library/LaunchDaemons/com.syncromsp.servicingstack.plist");
            this.ExecAndLog("launchctl load /Library/LaunchDaemons/com.syncromsp.servicingstack.plist");
            // The chmod on data/logs runs only after this pause, which follows loading the daemon;
            // that folder was deleted in StopAndRemoveLegacyServices.
            await Task.Delay(TimeSpan.FromSeconds(2));
            this.ExecAndLog("chmod 755 \"/Library/Application Support/BrinefenMSP/data/logs\"");

            logger.Warning("registration new servicing stack service completed.");
        }

        /// <summary>
        /// Sends a GET request to {UpdateServerUrl}/api/v1/macos?uuid={DeviceUuid} and reads a JSON
        /// array. The two install steps pick entries from it by Name.
        /// </summary>
        private async Task<ApplicationVersionInfo[]> DownloadApplicationInfo()
        {
            var infoList = await this.endpointConfig.UpdateServerUrl.AppendPathSegments("api", "v1", "macos")
                .SetQueryParam("uuid", deviceConfig.DeviceUuid)
                .GetJsonAsync<ApplicationVersionInfo[]>();

            this.logger.Information("Application info is {@info}", infoList);
            return infoList;
        }

        /// <summary>
        /// The first tuple element is discarded. The exit result, output and error text are only
        /// logged, so a failing command does not throw from this method.
        /// </summary>
        private void ExecAndLog(string cmd, string workingDir = null)
        {
            var (_, output, err, result) = this.processTools.CreateProcessAndGetResultAndOutput(cmd, workingDir);
            this.logger.Information("[{cmd}]: [{result}] [{output}] [{error}]", cmd, result, output, err);
        }
    }
}
