/*
 * Reinstalls the macOS host and its UI agent from the directory this updater runs in, and keeps
 * retrying until the process is killed from outside or the start token is cancelled. StartAsync
 * first zips the installed host and its Contents folder into AppsStorage as backups, but only when
 * an installed executable is found. Each attempt fetches a matching host-contents archive, stops
 * the daemon and agent services, and replaces plists, endpoints.json, binaries and Contents. It
 * then fixes permissions, restarts the services and waits to be terminated. After four failed
 * attempts it marks the current version in IgnoreVersionUpTo, reinstalls from the backup zips, and
 * starts over.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using EvroBex.Host.Services;
using Environment = System.Environment;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;

namespace EvroBex.Host;

public class SelfUpdaterService : IHostedService
{
    /// <summary>
    /// launchd label of the root daemon, used both for the LaunchDaemons plist file name and for
    /// stopping and starting the service.
    /// </summary>
    private const string ServiceName = "com.callator.host";
    
    /// <summary>
    /// launchd label of the per-user UI agent, stopped for every UI user and for root, and
    /// installed under LaunchAgents.
    /// </summary>
    private const string UiServiceName = "com.callator.host.agent";

    /// <summary>
    /// Install source for normal attempts: the updater's own base directory, with the trailing
    /// separator of AppContext.BaseDirectory removed by GetDirectoryName.
    /// </summary>
    private readonly string _pathToTheCurrentDirectory = Path.GetDirectoryName(AppContext.BaseDirectory);
    private readonly IApplicationInfoTools _applicationInfoTools;
    private readonly ICommonTools _commonTools;

    private readonly IEnvironment _environment;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly IApplicationVersionInfoExtractService _infoExtractService;
    private readonly IUpdateServerApi _updateServerApi;
    private readonly IApplicationInstallerService _applicationInstallerService;
    private readonly ILogger _logger;
    private readonly IProcessTools _processTools;
    private readonly IStateConfigService _stateConfigService;

    public SelfUpdaterService(ILogger logger, IEnvironment environment, ICommonTools commonTools,
        IProcessTools processTools, IFileSystemTools fileSystemTools, IStateConfigService stateConfigService,
        IApplicationInfoTools applicationInfoTools, IApplicationVersionInfoExtractService infoExtractService,
        IUpdateServerApi updateServerApi, IApplicationInstallerService applicationInstallerService)
    {
        _logger = logger;
        _environment = environment;
        _commonTools = commonTools;
        _processTools = processTools;
        _fileSystemTools = fileSystemTools;
        _stateConfigService = stateConfigService;
        _applicationInfoTools = applicationInfoTools;
        _infoExtractService = infoExtractService;
        _updateServerApi = updateServerApi;
        _applicationInstallerService = applicationInstallerService;
    }

    /// <summary>
    /// Never returns normally: every pass through the loop ends in a delay or a continue, so only a
    /// cancelled token (Task.Delay throws) or an external kill ends it.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var i = 0;
        // Computed once: true only when an installed host executable already exists, and it gates
        // both the backup and the version marking below.
        var isUpdate = IsUpdate();

        if (isUpdate)
        {
            // Runs before the first install overwrites HostApplicationPath, so the zips hold the
            // previously installed host rather than the one being installed.
            await BackupCurrentVersion();
        }

        while (true)
        {
            try
            {
                _logger.Information("Start Host self updating");
                // May be null when no matching contents entry exists; the install then leaves the
                // Contents folder as it is.
                var hostContentsZipPath = await DownloadHostContentsZip();
                await InstallHostFromPathRunAndWaitForKillFromOutside(_pathToTheCurrentDirectory, hostContentsZipPath);
                // Reaching this line counts as a failure: either the host service did not start,
                // or the process was still alive five minutes after it started.
                _logger.Error("Failed to start host service");
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to update EvroBex.Host. Attempt: {attempt}", i);
            }

            // Attempts run at i = 0, 1, 2 and 3, with five minutes between them; after the fourth,
            // ++i gives 4 and control falls through to the fallback.
            if (++i <= 3)
            {
                await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);
                continue;
            }

            _logger.Fatal("Critical error at EvroBex.Host. Can't start. Waiting for 30 min. {attempt} is update: {isUpdate}", i, isUpdate);
            // Reset so that, after recovery and the long wait, the next cycle again gets four
            // attempts.
            i = 0;

            if (isUpdate)
            {
                await ActionExtensions.SafeInvokeAsync(async () =>
                {
                    var currentVersion = await _applicationInfoTools.GetCurrentApplicationVersionAsync();
                    // Stores the version read at this moment, so that version is recorded as the
                    // highest one to ignore.
                    _stateConfigService.IgnoreVersionUpTo = currentVersion;
                    _stateConfigService.Save();

                    _logger.Information("IgnoreVersionUpTo set to {IgnoreVersionUpTo}", currentVersion);
                }, "mark version as broken");
            }

            // Recovery catches and logs its own exceptions, so the loop always goes on to the
            // waits.
            await Recovery();
            await Task.Delay(TimeSpan.FromMinutes(30), cancellationToken);
            // Together with the previous delay the pause is 35 minutes, although the fatal log
            // message speaks of 30.
            await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);
        }
    }
    
    /// <summary>
    /// Picks the metadata entry named host-contents whose version equals the running application
    /// version; a null metadata result or no exact match gives null instead of an exception.
    /// </summary>
    private async Task<string?> DownloadHostContentsZip()
    {
        var clientMetadata = await _updateServerApi.GetClientMetadata(); 
        var currentApplicationVersion = await _applicationInfoTools.GetCurrentApplicationVersionAsync();
        var hostContentsInfo = clientMetadata?.Applications.FirstOrDefault(p => p.Name == "host-contents" && p.Version == currentApplicationVersion);

        if (hostContentsInfo == null)
        {
            _logger.Warning("host-contents is not found for version {Version}. Continuing without it", currentApplicationVersion);
            // continue without contents.
            return null;
        }

        return await _applicationInstallerService.DownloadApplication(hostContentsInfo);
    }

    /// <summary>
    /// Only logs; the loop in StartAsync is stopped only through the token it was given.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Stop Host self updating");
        return Task.CompletedTask;
    }

    private async Task BackupCurrentVersion()
    {
        // Backup EvroBex.Host version
        await BackupHost();
        await BackupContentsDir();
    }

    /// <summary>
    /// Skipped when a host-contents.zip already exists with a readable version above 0.0.0, so a
    /// backup from an earlier run is kept.
    /// </summary>
    private async Task BackupContentsDir()
    {
        if (HostContentsZipBackupExists())
        {
            return;
        }

        // The whole copy, zip and cleanup sequence is retried as one unit; a false result only
        // logs a warning and the update goes on without a backup.
        var success = await _commonTools.TryNTimes(10, TimeSpan.FromMinutes(1), () =>
        {
            // Path.Combine with one argument returns that path unchanged.
            var source = Path.Combine(_environment.BrinefenMspContentsPath);
            var target = Path.Combine(_environment.AppsStorage, "host-contents-backup");

            _logger.Information("Starting backup host contents from {src} to {dest}", source, target);

            _fileSystemTools.CopyDirectory(source, target, false);

            const string macOsDirName = "MacOS";
            // Each subdirectory is copied separately with the flag true, and the MacOS directory
            // is left out of this pass.
            foreach (var dirName in _fileSystemTools.GetDirectoriesNamesFromPath(source))
            {
                if (macOsDirName == dirName)
                {
                    continue;
                }

                _fileSystemTools.CopyDirectory(Path.Combine(source, dirName), Path.Combine(target, dirName), true);
            }

            var zipPath = Path.Combine(_environment.AppsStorage, "host-contents.zip");

            // An old zip that failed the version check is removed first, so the new archive does
            // not clash with it.
            _fileSystemTools.DeleteFile(zipPath);
            _fileSystemTools.CreateZipArchiveFromDirectory(target, zipPath);
            // The staging folder is deleted once zipped, so only the zip remains as the backup.
            _fileSystemTools.DeleteDirectoryIfExist(target);

            _logger.Information("Backup created at {dest}", zipPath);

            // The interpolated label is evaluated before TryNTimes runs, so the version is read
            // once per backup, not per retry.
            return true;
        }, $"Backup host contents during update to version {await _applicationInfoTools.GetCurrentApplicationVersionAsync()}");

        if (!success)
        {
            _logger.Warning("Failed to backup host contents, continuing without backup");
        }
    }

    /// <summary>
    /// Same pattern as the contents backup, but for HostApplicationPath into host.zip, with meta
    /// and scripts copied explicitly alongside the top level.
    /// </summary>
    private async Task BackupHost()
    {
        if (HostZipBackupExists())
        {
            return;
        }

        var success = await _commonTools.TryNTimes(10, TimeSpan.FromMinutes(1), () =>
        {
            var targetDir = GetHostBackupPath();
            _logger.Information("Starting backup host from {src} to {dest}", _environment.HostApplicationPath, targetDir);

            _fileSystemTools.CopyDirectory(_environment.HostApplicationPath, targetDir, false);
            _fileSystemTools.CopyDirectory(Path.Combine(_environment.HostApplicationPath, "meta"), Path.Combine(targetDir, "meta"), false);
            _fileSystemTools.CopyDirectory(Path.Combine(_environment.HostApplicationPath, "scripts"), Path.Combine(targetDir, "scripts"), false);

            var zipPath = Path.Combine(_environment.AppsStorage, "host.zip");

            _fileSystemTools.DeleteFile(zipPath);
            _fileSystemTools.CreateZipArchiveFromDirectory(targetDir, zipPath);
            _fileSystemTools.DeleteDirectoryIfExist(targetDir);

            _logger.Information("Backup created at {dest}", zipPath);

            return true;
        }, $"Backup host during update to version {await _applicationInfoTools.GetCurrentApplicationVersionAsync()}");

        if (!success)
        {
            _logger.Warning("Failed to backup host, continuing without backup");
        }
    }

    /// <summary>
    /// Installs the agent plist for all users, overwriting any existing file.
    /// </summary>
    private void CopyAgentPlist(string currentDir)
    {
        var sourcePlistPath = Path.Combine(currentDir, "meta/com.callator.host.agent.plist");
        var destPlistPath = $"/Library/LaunchAgents/{UiServiceName}.plist";
        _fileSystemTools.CopyFile(sourcePlistPath, destPlistPath, true);
        _logger.Information("Copied from {source} to {dest}", sourcePlistPath, destPlistPath);
    }

    private void CopyArtifacts(string currentDir)
    {
        CopyDaemonPlist(currentDir);
        CopyAgentPlist(currentDir);
        CopyEndpointsJson(currentDir);
    }

    /// <summary>
    /// Clears top-level files and the meta and scripts folders of the install path one by one, so a
    /// single failed delete does not stop the copy; other subfolders are left in place.
    /// </summary>
    private void CopyBinaries(string from)
    {
        var to = _environment.HostApplicationPath;
        _logger.Information("Begin copy binaries from {source} to {target}", from, to);

        var rootFiles = _fileSystemTools.GetFilesFromDir(to);
        foreach (var file in rootFiles)
        {
            ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile(Path.Combine(to, file)),
                "delete file " + file + " during root path cleanup");
        }

        ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(to, "meta")),
            "delete meta during root path cleanup");

        ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(to, "scripts")),
            "delete scripts during root path cleanup");

        // Copies with the flag true over what was cleared.
        _fileSystemTools.CopyDirectory(from, to, true);
        _logger.Information("Copy binaries completed");
    }

    /// <summary>
    /// Installs the daemon plist, then hands its ownership to root; the chown output is only logged
    /// and its result is not checked.
    /// </summary>
    private void CopyDaemonPlist(string currentDir)
    {
        var sourcePlistPath = Path.Combine(currentDir, "meta/com.callator.host.plist");
        var destPlistPath = $"/Library/LaunchDaemons/{ServiceName}.plist";
        _fileSystemTools.CopyFile(sourcePlistPath, destPlistPath, true);
        _logger.Information("Copied from {source} to {dest}", sourcePlistPath, destPlistPath);

        var chownCmd = $"chown root {destPlistPath}";

        var chownResult = _processTools.CreateProcessAndGetOutput(chownCmd);
        _logger.Verbose("Output for {cmd}: {output}", chownCmd, chownResult.Trim());
    }

    /// <summary>
    /// Copies endpoints.json from the install source into the settings folder, overwriting the
    /// existing file.
    /// </summary>
    private void CopyEndpointsJson(string currentDir)
    {
        var sourcePath = Path.Combine(currentDir, "endpoints.json");
        var destPath = Path.Combine(_environment.SettingsPath, "endpoints.json");
        _fileSystemTools.CopyFile(sourcePath, destPath, true);
        _logger.Information("Copied from {source} to {dest}", sourcePath, destPath);
    }

    private bool EnsureHostServiceStarted()
    {
        return _processTools.EnsureServiceStarted(ServiceName);
    }

    /// <summary>
    /// Stops the daemon first, then the agent for each UI user currently running the app, then the
    /// agent for root; any failed stop throws, which aborts the install before files are touched.
    /// </summary>
    private async Task EnsureHostServiceStopped()
    {
        if (!_processTools.EnsureServiceStopped(ServiceName))
        {
            throw new BrinefenException("Can't stop com.callator.host service");
        }

        var usersRunningEvroBexAtThisMoment =
            (await _processTools.GetAllUiUsersRunningEvroBex()).ToList();

        if (!_processTools.EnsureServiceStopped(UiServiceName, usersRunningEvroBexAtThisMoment))
        {
            throw new BrinefenException("Can't stop com.callator.host.agent service");
        }

        if (!_processTools.EnsureServiceStopped(UiServiceName))
        {
            throw new BrinefenException("Can't stop com.callator.host.agent service for the root");
        }
    }

    /// <summary>
    /// With no logged-in users there is no agent to start, so this counts as success.
    /// </summary>
    private bool EnsureUiServiceStarted()
    {
        var usersAtThisMoment = _processTools.GetUsers().Select(p => p.UserName).ToList();

        if (!usersAtThisMoment.Any())
        {
            return true;
        }

        return _processTools.EnsureServiceStartedAtLeastForOneUser(UiServiceName, usersAtThisMoment);
    }

    [SuppressMessage("Roslynator", "RCS1115:Remove redundant return statement", Justification = "<Pending>")]
    [SuppressMessage("Roslynator", "RCS1047:Non-asynchronous method name should not end with \'Async\'",
        Justification = "<Pending>")]
    private string GetHostBackupPath() => Path.Combine(_environment.AppsStorage, "host-backup");

    /// <summary>
    /// Order matters: services are stopped before files are replaced, and permissions are set after
    /// binaries are copied. Only a started host service leads to the five-minute wait; otherwise
    /// the method returns at once and the caller logs a failure.
    /// </summary>
    private async Task InstallHostFromPathRunAndWaitForKillFromOutside(string binPath, string? hostContentsZipPath)
    {
        try
        {
            await EnsureHostServiceStopped();

            CopyArtifacts(binPath);
            CopyBinaries(binPath);
            CopyHostContents(hostContentsZipPath);
            await RestoreHostSignature();
            await ChmodForExecutable();
            await ChmodForVersionJson();

            var hostServiceStarted = await _commonTools.TryNTimes(3, TimeSpan.FromSeconds(15),
                EnsureHostServiceStarted, "Start host service");

            // Attempted even if the host service failed to start; its result is only logged.
            var uiServicesStarted = await _commonTools.TryNTimes(3, TimeSpan.FromSeconds(15),
                EnsureUiServiceStarted, "Start UI services");

            if (hostServiceStarted)
            {
                if (!uiServicesStarted)
                {
                    _logger.Error("UI services are not restarted after the update");
                }

                _logger.Information("Self update successfully completed. Waiting for kill from outside");
                // No token here, so a shutdown request is not seen until this delay ends.
                await Task.Delay(TimeSpan.FromMinutes(5));
                _logger.Error("Self update still alive after 5 minutes after starts host service. Trying again");
            }
        }
        catch (Exception e)
        {
            // Logged with the recovery wording on every failed install, including normal attempts,
            // then rethrown so StartAsync counts the attempt.
            _logger.Warning(e, "failed to recovery previous version");
            throw;
        }
    }

    /// <summary>
    /// Runs the macOS dot_clean tool on the Contents path after extraction; the output is only
    /// logged at verbose level.
    /// </summary>
    private async Task RestoreHostSignature()
    {
        var cmd = "dot_clean \"" + _environment.BrinefenMspContentsPath + "\"";
        var result = await _processTools.CreateProcessAndGetOutputAsync(cmd);
        _logger.Verbose("Output for {cmd}: {output}", cmd, result.Trim());
        _logger.Information("Host signature restored in {path}", _environment.BrinefenMspContentsPath);
    }

    /// <summary>
    /// A null path means no contents were downloaded, and a missing file only logs a warning; in
    /// both cases Contents stays untouched.
    /// </summary>
    private void CopyHostContents(string? hostContentsZipPath)
    {
        if (hostContentsZipPath == null)
        {
            return;
        }

        if (!_fileSystemTools.IsFileExists(hostContentsZipPath))
        {
            _logger.Warning("Host contents zip file is not found:  {Path}", hostContentsZipPath);
            return;
        }

        var to = _environment.BrinefenMspContentsPath;
        _logger.Information("Begin copy 'Contents' from {Source} to {Target}", hostContentsZipPath, to);

        // 1. Delete top-level files
        var rootFiles = _fileSystemTools.GetFilesFromDir(to);

        foreach (var file in rootFiles)
        {
            ActionExtensions.SafeInvoke(
                () => _fileSystemTools.DeleteFile(Path.Combine(to, file)),
                "Delete file " + file + " during root path cleanup"
            );
        }

        // 2. Delete all directories except "MacOS"
        var dirs = _fileSystemTools.GetDirectoriesNamesFromPath(to)
            .Where(p => p != "MacOS");

        foreach (var dir in dirs)
        {
            ActionExtensions.SafeInvoke(
                () => _fileSystemTools.DeleteDirectory(Path.Combine(to, dir)),
                "Delete directory " + dir + " during root path cleanup"
            );
        }

        _logger.Information("Target directory {Target} is wiped", to);

        // 3. Extract archive to target
        _fileSystemTools.ExtractZipArchiveToDirectory(hostContentsZipPath, to, true);

        _logger.Information("'Contents' directory is copied");
    }

    /// <summary>
    /// 644 makes version.json owner read-write and read-only for group and others.
    /// </summary>
    private async Task ChmodForVersionJson()
    {
        var versionJsonPath = Path.Combine(_environment.HostApplicationPath, "meta", "version.json");
        await _processTools.ChmodToPathAsync(versionJsonPath, "644");
    }

    /// <summary>
    /// 755 makes the host binary executable for everyone and writable only by its owner.
    /// </summary>
    private async Task ChmodForExecutable()
    {
        var macexe = Path.Combine(_environment.HostApplicationPath, "EvroBex.Host");
        await _processTools.ChmodToPathAsync(macexe, "755");
    }

    private bool HostZipBackupExists()
    {
        var hostZipBackupFileName = Path.Combine(_environment.AppsStorage, "host.zip");
        return VersionedZipFileExists(hostZipBackupFileName);
    }

    private bool HostContentsZipBackupExists()
    {
        var hostContentsZipBackupFileName = Path.Combine(_environment.AppsStorage, "host-contents.zip");

        return VersionedZipFileExists(hostContentsZipBackupFileName);
    }

    /// <summary>
    /// A zip counts as a valid backup only if a version above 0.0.0 can be read from it; a null
    /// version compares as false. Any exception also yields false, so a fresh backup is made; the
    /// log text says Host.zip for both archives.
    /// </summary>
    private bool VersionedZipFileExists(string zipPath)
    {
        try
        {
            if (!_fileSystemTools.IsFileExists(zipPath))
            {
                _logger.Warning("Host.zip backup is not found at {path}", zipPath);
                return false;
            }

            var hostVersionInfo = _infoExtractService.ExtractApplicationVersionInfoFromArchive(zipPath);
            return hostVersionInfo?.Version > new Version(0, 0, 0);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to check is host zip file exists");
            return false;
        }
    }

    /// <summary>
    /// A failed check returns false, which skips both the backup and the version marking.
    /// </summary>
    private bool IsUpdate()
    {
        try
        {
            var fileName = Path.Combine(_environment.HostApplicationPath, "EvroBex.Host");
            var result = _fileSystemTools.IsFileExists(fileName);
            _logger.Information("is update: {result}", result);
            return result;
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to check is update");
            return false;
        }
    }

    /// <summary>
    /// Reinstalls from the backups: host.zip is unpacked into a freshly cleared folder, and
    /// host-contents.zip is passed even if absent, in which case CopyHostContents only warns. A
    /// missing host.zip makes extraction throw, which is logged here and not rethrown.
    /// </summary>
    private async Task Recovery()
    {
        try
        {
            _logger.Information("Starting recovery callator.host service...");

            var hostUnzipped = Path.Combine(_environment.DownloadPath, "unzipped-host");
            var hostPath = Path.Combine(_environment.AppsStorage, "host.zip");
            var hostContentsPath = Path.Combine(_environment.AppsStorage, "host-contents.zip");

            _fileSystemTools.DeleteDirectoryIfExist(hostUnzipped);
            _fileSystemTools.ExtractZipArchiveToDirectory(hostPath, hostUnzipped, false);

            await InstallHostFromPathRunAndWaitForKillFromOutside(hostUnzipped, hostContentsPath);

            _logger.Information("Recovery callator.host completed");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to recovery host from backup");
        }
    }
}
