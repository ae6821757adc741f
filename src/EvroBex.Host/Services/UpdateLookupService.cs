/*
 * Polls an update server and brings local applications up to date. Start first writes the known
 * versions to versions.json and runs the installer's cleanup steps, then launches a background
 * loop that pauses 120 seconds between cycles. Each cycle fetches client metadata and may run the
 * host self-updater. It then installs applications whose server version is higher than the local
 * one, rewrites versions.json, and runs any commands from the metadata. Known versions combine the
 * handler service's apps with standalone apps read from their folders. Failures in installing,
 * running commands and saving versions are logged, not rethrown.
 */
using System.Diagnostics.CodeAnalysis;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using Brinefen.Agent.DataModels.Contracts;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;

namespace EvroBex.Host.Services;

public interface IUpdateLookupService
{
    Task Start();
}

public class UpdateLookupService : IUpdateLookupService
{
    /// <summary>
    /// Pause in seconds after each cycle; 120 means a cycle starts about two minutes after the
    /// previous one finished.
    /// </summary>
    private const int DelayLookup = 120;

    private readonly IAgentCommandExecutorService _agentCommandExecutorService;
    private readonly IApplicationHandlerService _applicationHandlerService;
    private readonly IApplicationInfoTools _applicationInfoTools;
    private readonly IApplicationInstallerService _applicationInstallerService;
    private readonly ApplicationsProvider _applicationsProvider;
    private readonly IApplicationVersionInfoExtractService _applicationVersionInfoExtractService;
    private readonly IUpdateServerApi _updateServerApi;
    private readonly IEnvironment _environment;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly ILogger _logger;
    private readonly IStateConfig _stateConfig;
    private readonly CancellationTokenSource _cts = new();

    public UpdateLookupService(
        ILogger logger,
        IStateConfig stateConfig,
        IEnvironment environment,
        IFileSystemTools fileSystemTools,
        ApplicationsProvider applicationsProvider,
        IApplicationInfoTools applicationInfoTools,
        IApplicationHandlerService applicationHandlerService,
        IApplicationInstallerService applicationInstallerService,
        IAgentCommandExecutorService agentCommandExecutorService,
        IApplicationVersionInfoExtractService applicationVersionInfoExtractService,
        IUpdateServerApi updateServerApi)
    {
        _logger = logger;
        _stateConfig = stateConfig;
        _environment = environment;
        _fileSystemTools = fileSystemTools;
        _applicationsProvider = applicationsProvider;
        _applicationInfoTools = applicationInfoTools;
        _applicationHandlerService = applicationHandlerService;
        _applicationInstallerService = applicationInstallerService;
        _agentCommandExecutorService = agentCommandExecutorService;
        _applicationVersionInfoExtractService = applicationVersionInfoExtractService;
        _updateServerApi = updateServerApi;
    }

    public async Task Start()
    {
        // Copied into a local so the loop uses this token for its cancellation check and its
        // delay.
        var closureCancelToken = _cts.Token;
        // Runs before cleanup and before the loop, so versions.json shows the installed state
        // before the first server check.
        await UpdateApplicationVersions();
        await _applicationInstallerService.DeleteSelfHostUpdaterDaemonIfNeeded();
        _applicationInstallerService.CleanupLegacyStructureIfNeeded();

        // StartNew with an async lambda gives a Task<Task>. Awaiting only the outer task means
        // Start returns once the loop reaches its first await that does not complete
        // synchronously, while the loop keeps running in the background.
        await Task.Factory.StartNew(async () =>
        {
            _logger.Information("Update lookup service started");
            while (true)
            {
                // The cycle runs before the first delay, so the first server check happens right
                // after Start.
                await UpdateCycle();
                // Checked between the cycle and the delay, so a cancellation stops the loop before
                // another wait starts.
                closureCancelToken.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(DelayLookup),
                    closureCancelToken);
            }
        }, _cts.Token);
    }

    /// <summary>
    /// Runs after installation in each cycle. Any exception is logged here, so a failing command
    /// batch does not reach the polling loop.
    /// </summary>
    private async Task ExecuteCommands(ClientMetadata metadata)
    {
        try
        {
            await _agentCommandExecutorService.ExecuteCommands(metadata.Commands);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during commands execution");
        }
    }

    /// <summary>
    /// Matches each known local app to the server entry with the same exact name and returns the
    /// server entries with a strictly higher version. Example: local 1.2.0 against server 1.3.0 is
    /// returned, while an equal or lower version is skipped. A local app with no server entry is
    /// logged as an error and skipped. Server apps unknown locally are never returned, so this only
    /// upgrades apps and never adds new ones.
    /// </summary>
    private async Task<PublicApplicationVersionInfo[]> FindNewVersions(
        PublicApplicationVersionInfo[] actualAppVersions)
    {
        var result = new List<PublicApplicationVersionInfo>();

        var knownApps = await GetKnownApplications();
        _logger.Debug("Known applications - {@knownApplications}", knownApps);
        foreach (var currentApp in knownApps)
        {
            var actualApp = actualAppVersions.FirstOrDefault(p => p.Name == currentApp.Name);
            if (actualApp == null)
            {
                _logger.Error("Application {app} isn't found in actual metadata from update server", currentApp.Name);
                continue;
            }

            if (currentApp.Version < actualApp.Version)
            {
                result.Add(actualApp);
                _logger.Information("Detected new app version {@actualApp} (current: {@currentApp})",
                    actualApp, currentApp);
                continue;
            }

            _logger.Debug("No new version detected {@actualApp} (current: {@currentApp})", actualApp, currentApp);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Concat keeps duplicates, so one name can appear twice here if both sources report it.
    /// </summary>
    private async Task<ApplicationVersionInfo[]> GetKnownApplications()
    {
        var localInstalledApps = _applicationHandlerService.ApplicationsVersionInfo;
        var standaloneApps = await GetStandaloneApplicationsVersionInfo();
        return localInstalledApps.Concat(standaloneApps).ToArray();
    }

    /// <summary>
    /// Returns an empty array when the provider gives null. Otherwise each app's version is read
    /// from its folder under ApplicationsRootPath. When that read returns null, the app is reported
    /// as 0.0.0, so FindNewVersions treats any server version above 0.0.0, such as 0.0.1, as newer
    /// and installs it.
    /// </summary>
    private async Task<ApplicationVersionInfo[]> GetStandaloneApplicationsVersionInfo()
    {
        var standaloneApplications = await _applicationsProvider.GetStandaloneApplications();
        if (standaloneApplications == null)
            return Array.Empty<ApplicationVersionInfo>();

        return standaloneApplications.Select(app =>
        {
            var appFolder = Path.Combine(_environment.ApplicationsRootPath, app.Name);
            var versionInfo = _applicationVersionInfoExtractService.ExtractApplicationVersionInfo(appFolder);
            if (versionInfo == null)
            {
                versionInfo = new ApplicationVersionInfo
                {
                    Name = app.Name, Version = new Version(0, 0, 0)
                };
            }

            return versionInfo;
        }).ToArray();
    }

    /// <summary>
    /// The host self-updater check runs first. A BrinefenException from it, raised when the host
    /// version is ignored, skips all other installs for this cycle and is logged only as a warning.
    /// Other failures are logged as errors together with the metadata.
    /// </summary>
    private async Task InstallNewVersions(ClientMetadata metadata)
    {
        try
        {
            await RunSelfUpdaterIfNeeded(metadata.Applications);

            var newVersionsToInstall = await FindNewVersions(metadata.Applications);
            // Nothing is newer, so versions.json is left as it is.
            if (newVersionsToInstall.Length < 1)
                return;

            _logger.Information("Installing new apps: {newVersions}",
                string.Join(", ", newVersionsToInstall.Select(p => $"{p.Name}-{p.Version}")));

            await _applicationInstallerService.InstallApplications(newVersionsToInstall);
            // Rewrites versions.json so it lists the versions just installed.
            await UpdateApplicationVersions();
        }
        catch (BrinefenException ex)
        {
            _logger.Warning(ex, "Error during application installation");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error during application installation: {@metadata}", metadata);
        }
    }

    private async Task RunSelfUpdaterIfNeeded(IEnumerable<PublicApplicationVersionInfo> actualAppVersions)
    {
        // The host is found by the exact server entry name "host".
        var selfHostUpdaterApplication = actualAppVersions.FirstOrDefault(p => p.Name == "host");

        // Only an exact match with IgnoreVersionUpTo is refused; a higher host version still
        // proceeds. The throw ends all of this cycle's installs in InstallNewVersions. If the
        // server sends no host entry, null never equals the set value, so nothing is thrown.
        if (_stateConfig?.IgnoreVersionUpTo != null &&
            selfHostUpdaterApplication?.Version == _stateConfig?.IgnoreVersionUpTo)
        {
            throw new BrinefenException(
                $"Found ignored version {selfHostUpdaterApplication?.Version}. Skipping installation");
        }

        // With no host entry, null > version is false, so the updater runs only for a strictly
        // higher version. Example: server 2.1.0 against running 2.0.5 starts it.
        if (selfHostUpdaterApplication?.Version > _applicationHandlerService.HostVersion)
        {
            _logger.Information("found new host version {version}. current {currentVersion}",
                selfHostUpdaterApplication?.Version,
                _applicationHandlerService.HostVersion);

            await _applicationInstallerService.RunSelfHostUpdater(selfHostUpdaterApplication);
        }
    }

    /// <summary>
    /// Writes a name-to-version map of every known app to versions.json under SettingsPath. Null
    /// entries are dropped, and for a duplicate name the first entry wins, so the handler service's
    /// version beats a standalone one. Without the GroupBy, ToDictionary would throw on a duplicate
    /// name. Failures are logged as warnings and not rethrown.
    /// </summary>
    private async Task UpdateApplicationVersions()
    {
        try
        {
            var actualInstalledApps = await GetKnownApplications();
            var versions = actualInstalledApps
                .Where(p => p != null)
                .GroupBy(p => p.Name)
                .Select(p => p.First())
                .ToDictionary(p => p.Name, p => p.Version);

            // Falls back to this running application's own version when no known app is named
            // host.
            if (!versions.ContainsKey("host"))
                versions["host"] = await _applicationInfoTools.GetCurrentApplicationVersionAsync();
            var savedInfoPath = Path.Combine(_environment.SettingsPath, "versions.json");
            var serializedVersions = Newtonsoft.Json.JsonConvert.SerializeObject(versions);
            await _fileSystemTools.WriteAllTextAsync(savedInfoPath, serializedVersions, true);

            _logger.Information("Updated info about saved versions - {versions}", versions);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to update application versions");
        }
    }

    private async Task UpdateCycle()
    {
        var metadata = await _updateServerApi.GetClientMetadata();
        // Null means no device UUID or a failed request; the cycle then does nothing and the loop
        // moves on to its delay.
        if (metadata == null) return;

        // Installation runs before commands, so commands run after the new versions are installed.
        await InstallNewVersions(metadata);
        await ExecuteCommands(metadata);
    }
}
