/*
 * Brings the servicing stack's saved application list in line with what is on disk at startup.
 * Initialize first sets execute permissions on bundled files. Then, unless settings already exist
 * and list an app other than the host, it records the stack's own versions from meta/version.json
 * files and installs each preloaded archive from apps storage as a first install.
 * EnsureServicingStackHostVersionSynchronize compares the host's version file with the saved entry
 * and writes back the newer one. All saved state lives in servicingStackConfig, which is changed
 * in memory and persisted with Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DynamicData;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;

namespace EvroBex.ServicingStack.Services
{
    public class ServicingStackInitializerService : IServicingStackInitializerService
    {
        private readonly string settingsPath;
        private readonly ILogger logger;
        private readonly IEnvironment environment;
        private readonly IProcessTools processTools;
        private readonly IFileSystemTools fileSystem;
        private readonly IApplicationInstallerService applicationInstallerService;
        private readonly IServicingStackConfigService servicingStackConfig;
        private readonly IApplicationVersionInfoExtractService versionInfoExtractService;

        public ServicingStackInitializerService(ILogger logger, IEnvironment environment, IProcessTools processTools, IFileSystemTools fileSystem, IApplicationInstallerService applicationInstallerService, IServicingStackConfigService servicingStackConfig, IApplicationVersionInfoExtractService versionInfoExtractService)
        {
            // Initialize only checks whether this file exists and logs its text; the app list
            // itself is read through servicingStackConfig.
            settingsPath = Path.Combine(environment.SettingsPath, "servicingstack.json");
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.environment = environment;
            this.processTools = processTools;
            this.servicingStackConfig = servicingStackConfig;
            this.versionInfoExtractService = versionInfoExtractService;
            this.applicationInstallerService = applicationInstallerService;
        }

        public async Task Initialize()
        {
            try
            {
                logger.Information("Servicing stack initializing...");

                // This runs on every start, before the already-initialized check, so permissions
                // are reapplied even when the rest of setup is skipped.
                ChmodToResources();

                // Setup is skipped only when the settings file exists and at least one saved app
                // is not servicingstackhost; a null list counts as zero. Example: saved apps
                // [servicingstackhost] gives 0, so setup runs; [servicingstack,
                // servicingstackhost] gives 1, so it returns here.
                if (fileSystem.IsFileExists(settingsPath) && (servicingStackConfig.Applications?.Count(p => p.Name != "servicingstackhost") ?? 0) > 0)
                {
                    var settings = fileSystem.ReadAllText(settingsPath);
                    logger.Information("ServicingStack already initialized. Stack settings are: {settings}", settings);
                    return;
                }

                // The stack's own entries are saved before any archive install starts.
                WriteServicingStackAppsVersionsToSettings();

                var preloadedApps = GetPreloadedArchivedApplications();
                foreach (var app in preloadedApps)
                {
                    // Archives are installed one at a time, each awaited before the next, and
                    // isFirstInstall is set to true.
                    await ActionExtensions.SafeInvokeAsync(async () => { await applicationInstallerService.InstallAppFromArchive(app.ApplicationInfo, app.LocalPath, true); }, "");
                }
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "Failed to initialize ServicingStack configuration.");
            }
        }

        public void EnsureServicingStackHostVersionSynchronize()
        {
            try
            {
                // A missing or unreadable version file gives null here rather than an exception.
                var realInfo = this.GetRealServicingStackHostInfo();
                if (realInfo == null)
                {
                    logger.Warning("Can't find real version of servicing stack host");
                    return;
                }

                // This is a copy, so replacing an entry in it has no effect until the copy is
                // assigned back to Applications.
                var apps = servicingStackConfig.Applications.ToList();
                var savedInfo = apps.FirstOrDefault(p => p.Name ==  "servicingstackhost");
                if (savedInfo == null)
                {
                    logger.Warning("Can't find application info for servicing stack host in installed applications.");
                    // With no saved host entry, the real info is appended straight to the live
                    // collection and saved.
                    servicingStackConfig.Applications.Add(realInfo);
                    servicingStackConfig.Save();
                }
                else if (savedInfo.Version < realInfo.Version)
                {
                    // This branch runs only when the saved version is lower. An equal or higher
                    // saved version is left unchanged, yet the message below still reports the
                    // real version.
                    logger.Information("Real version {realVersion} of servicing stack host more then saved in metadata file {actualVersion}. Going to update", realInfo.Version, savedInfo.Version);
                    // The entry is replaced in the same position, so the other apps keep their
                    // order.
                    var index = apps.IndexOf(savedInfo);
                    apps[index] = realInfo;
                    servicingStackConfig.Applications = apps.ToList();
                    servicingStackConfig.Save();
                }
                logger.Information("Servicing stack host version synchronized as {version}.", realInfo.Version);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to ensure servicing stack host version");
            }
        }

        private ApplicationVersionInfo GetRealServicingStackHostInfo()
        {
            try
            {
                // Any read or parse error is logged and gives null. A file holding the JSON
                // literal null also deserializes to null.
                var path = Path.Combine(environment.BrinefenMspRootPath, "servicingstack", "meta", "version.json");
                var json = fileSystem.ReadAllText(path);
                var metadata = JsonConvert.DeserializeObject<ApplicationVersionInfo>(json);
                logger.Information("Read real servicing stack host version info from {from} as {@info}", path, metadata);
                return metadata;
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to load real servicing stack host version info.");
                return null;
            }
        }

        private IEnumerable<DownloadedApplicationVersionInfo> GetPreloadedArchivedApplications()
        {
            // Files come from the AppsStorage folder. A missing folder gives an empty list, so
            // nothing is installed.
            var path = Path.Combine(environment.AppsStorage);
            if (!fileSystem.IsDirectoryExists(path))
            {
                logger.Warning("Preloaded apps was not found at {path}", path);
                return Array.Empty<DownloadedApplicationVersionInfo>();
            }

            var preloadedApps = fileSystem.GetFilesFromDir(path);
            var applications = new List<DownloadedApplicationVersionInfo>();

            foreach (var file in preloadedApps)
            {
                // Path.Combine returns file unchanged when it is already rooted, so this works
                // whether the helper returns names or full paths.
                var filePath = Path.Combine(path, file);
                // An extraction failure throws out of this method before any install starts, and
                // Initialize's catch logs it.
                var appInfo = versionInfoExtractService.ExtractApplicationVersionInfo(filePath);

                if (!appInfo.Name.StartsWith("servicingstack")) // must not install servicingstack and servicingstackhost
                {
                    applications.Add(new DownloadedApplicationVersionInfo { ApplicationInfo = appInfo, LocalPath = filePath });
                }
            }

            return applications;
        }

        private void WriteServicingStackAppsVersionsToSettings()
        {
            // The servicingstack version is read from the entry assembly's directory D and the
            // servicingstackhost version from its parent, as D/meta/version.json and
            // parent(D)/meta/version.json. With no entry assembly the path is null, Path.Combine
            // throws inside the save method, and the fallback version is used.
            var path = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
            this.SaveAppVersionToServicingStackSettingsConfig("servicingstack", path);

            path = Path.GetDirectoryName(path);
            this.SaveAppVersionToServicingStackSettingsConfig("servicingstackhost", path);
        }

        private void SaveAppVersionToServicingStackSettingsConfig(string appName, string path)
        {
            // Any failure falls back to version 0.0.1 for this app. That includes a missing file,
            // a null path, or a file that deserializes to null, where reading meta.Version throws.
            ApplicationVersionInfo meta = null;
            try
            {
                path = Path.Combine(path, "meta", "version.json");
                meta = JsonConvert.DeserializeObject<ApplicationVersionInfo>(fileSystem.ReadAllText(path));
                logger.Debug("Find version {version} for app {appName} at {path}", meta.Version, appName, path);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Can't find version.json for app {app} at path {path}", appName, path);
                meta = new ApplicationVersionInfo { Name = appName, Version = new Version(0, 0, 1) };
            }

            var apps = servicingStackConfig.Applications;
            var existApp = apps.FirstOrDefault(p => p.Name == appName);
            // An equal version leaves the config as it is and skips Save. A missing entry compares
            // as null, so it is added unless the parsed version is also null.
            if (existApp?.Version == meta.Version)
            {
                return;
            }

            // ReplaceOrAdd swaps existApp for meta. When there is no entry, the placeholder object
            // is not in the list, so meta is appended instead.
            apps.ReplaceOrAdd(existApp ?? new ApplicationVersionInfo(), meta);
            servicingStackConfig.Save();
        }


        private void ChmodToResources()
        {
            // Runs one command and logs its output. An exception is not caught here, so it ends
            // Initialize through Initialize's catch.
            void RunAndLog(string cmd)
            {
                var output = processTools.CreateProcessAndGetOutput(cmd);
                logger.Information("Output for {cmd}: {output}", cmd, output);
            }

            RunAndLog("chmod 755 \"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS/syncroclr/dotnet\"");
            RunAndLog("chmod 755 \"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS/servicingstack/scripts/restart.sh\"");
            RunAndLog("chmod 755 \"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS/servicingstack/scripts/uninstall.sh\"");
        }
    }
}
