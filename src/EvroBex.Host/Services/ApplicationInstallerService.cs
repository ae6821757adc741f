/*
 * Downloads, verifies and installs application archives, and drives the host's own update through
 * an external updater daemon. Each install first tries a binary delta against the archive kept in
 * apps storage and falls back to a full download. It then checks the archive's embedded version
 * info and extracts either into a per-version folder or, for standalone apps, through a temporary
 * "-update" folder. The archive is then moved into apps storage, where it becomes the delta basis
 * for the next update and the source for preloaded reinstalls, and the app is restarted and its
 * post-install commands run. Self update extracts the host into a "selfupdater" folder, registers
 * it as a launch daemon and waits to be stopped by it, marking the version as broken when that
 * never happens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flurl.Http;
using Octodiff.Core;
using Octodiff.Diagnostics;
using Serilog;
using Serilog.Events;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Host.Models;
using EvroBex.Tools;

namespace EvroBex.Host.Services
{
	/// <summary>
	/// Keeps no mutable state of its own: every field is readonly, and the persistent state lives
	/// in the state config service and the file layout under AppsStorage, DownloadPath and
	/// ApplicationsRootPath.
	/// </summary>
	public class ApplicationInstallerService : IApplicationInstallerService
	{
		private readonly IApplicationHandlerService _applicationHandlerService;
		private readonly IApplicationInfoTools _applicationInfoTools;
		private readonly ApplicationsProvider _applicationsProvider;
		private readonly IApplicationVersionInfoExtractService _applicationVersionInfoExtractService;
		private readonly IEnvironment _environment;
		private readonly IFileSystemTools _fileSystemTools;
		private readonly ILogger _logger;
		private readonly IProcessTools _processTools;
		private readonly IStateConfigService _stateConfigService;

		public ApplicationInstallerService(ILogger logger,
			IEnvironment environment,
			IProcessTools processTools,
			IFileSystemTools fileSystemTools,
			IStateConfigService stateConfigService,
			ApplicationsProvider applicationsProvider,
			IApplicationInfoTools applicationInfoTools,
			IApplicationHandlerService applicationHandlerService,
			IApplicationVersionInfoExtractService applicationVersionInfoExtractService)
		{
			_logger = logger;
			_fileSystemTools = fileSystemTools;
			_stateConfigService = stateConfigService;
			_applicationsProvider = applicationsProvider;
			_applicationInfoTools = applicationInfoTools;
			_environment = environment;
			_processTools = processTools;
			_applicationHandlerService = applicationHandlerService;
			_applicationVersionInfoExtractService = applicationVersionInfoExtractService;
		}

		/// <summary>
		/// Apps are handled one at a time in the given order, and any exception for one app is
		/// logged before the loop moves on. Metadata is checked before InstallApp, so an archive
		/// whose name, version or platform does not match is rejected before anything on disk is
		/// replaced.
		/// </summary>
		public async Task InstallApplications(IEnumerable<PublicApplicationVersionInfo> applications)
		{
			foreach (var app in applications)
				try
				{
					_logger.Information("Install application {appName}-{version}: full url: {from}, delta url: {delta}",
						app.Name, app.Version, app.AppUrl, app.DeltaUrl);
					var applicationArchivePath = await DownloadApplication(app);
					EnsureApplicationMetadataIsCorrect(applicationArchivePath, app);
					await InstallApp(app, applicationArchivePath);

					_logger.Information("Application {appName} updated to {version}", app.Name, app.Version);
				}
				catch (Exception e)
				{
					_logger.FlurlAsWarningOtherwise(LogEventLevel.Fatal, e, "Failed to install application {@app}", app);
				}
		}

		/// <summary>
		///     Runs external updater host process
		///     Waits while updater stops current process by sigterm
		///     When something went wrong marks current host version as broken
		/// </summary>
		/// <exception cref="BrinefenException"></exception>
		public async Task RunSelfHostUpdater(PublicApplicationVersionInfo app)
		{
			_logger.Information("Running host self updater");
			try
			{
				// The archive is downloaded once and reused by every attempt. A download that
				// exhausts its retries surfaces as DownloadBrinefenException, which is rethrown
				// without marking the version as broken.
				var updaterSourceArchivePath = await DownloadApplication(app);

				var retry = 0;
				// Each attempt removes any previous updater daemon, re-extracts and re-registers
				// it, then waits up to ten minutes. A successful update ends this process during
				// that wait, so leaving the loop means five attempts, about fifty minutes of
				// waiting, passed without it.
				for (; retry < 5; retry++)
				{
					await DeleteSelfHostUpdaterDaemonIfNeeded();

					var destPath = await ExtractSelfHostUpdater(updaterSourceArchivePath);
					RegisterAndRunUpdaterDaemon(destPath);

					await WaitToStopByUpdater();
				}

				// This is not a DownloadBrinefenException, so it lands in the general handler
				// below and the version gets marked as broken.
				throw new BrinefenException($"Failed {retry} attempts running self updater");
			}
			catch (DownloadBrinefenException ex)
			{
				_logger.Warning(ex, "Failed to run self host updater {AppVersion}", app.Version);
				throw;
			}
			catch (Exception e)
			{
				// Persists the failed version as IgnoreVersionUpTo before the updater daemon is
				// stopped and its plist and folder are removed.
				ActionExtensions.SafeInvoke(() =>
				{
					_stateConfigService.IgnoreVersionUpTo = app.Version;
					_stateConfigService.Save();
				}, $"Mark version {app.Version} as broken");

				_processTools.EnsureServiceStopped("com.callator.host.updater");
				CleanUpSelfHostUpdater();
				_logger.Fatal(e, "Failed to run self host updater. Host version {version} marked as broken", app.Version);

				// The original exception is only logged above; the caller receives this new
				// exception.
				throw new BrinefenException("Failed to run self host updater");
			}
		}

		public async Task EnsurePreloadedApplicationsAreInstalled()
		{
			try
			{
				// Every known application name is checked. Per-app failures are caught inside
				// InstallPreloadedApplicationIfNeeded, so this handler only sees errors from
				// listing the names.
				var allKnownApplicationNames = await _applicationsProvider.GetAllKnownApplicationNames();
				foreach (var appName in allKnownApplicationNames)
					await InstallPreloadedApplicationIfNeeded(appName);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to ensure that preloaded applications are installed");
			}
		}

		public void CleanupLegacyStructureIfNeeded()
		{
			// Services are stopped before their launchd plists and folders are deleted; the UI
			// service is stopped for the current user, matching its plist under LaunchAgents
			// rather than LaunchDaemons.
			_processTools.EnsureServiceStopped("com.callator.svc");
			_processTools.EnsureServiceStopped("com.callator.logdumper");
			_processTools.EnsureServiceStopped("com.callator.servicingstack");
			_processTools.EnsureServiceStopped("com.callator.servicingstackupdater");
			_processTools.EnsureServiceStopped("com.callator.ui", _processTools.GetCurrentUser());

			// Each deletion runs in its own SafeInvoke call with its own label, independent of the
			// others.
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchDaemons/com.callator.svc.plist"), "deleting svc plist");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchDaemons/com.callator.logdumper.plist"), "deleting logdumper plist");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchDaemons/com.callator.servicingstack.plist"), "deleting servicingstack plist");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchDaemons/com.callator.servicingstackupdater.plist"), "deleting servicingstackupdater plist");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchAgents/com.callator.ui.plist"), "deleting ui plist");

			// Legacy folders are resolved under HostApplicationPath, e.g. HostApplicationPath/svc.
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(_environment.HostApplicationPath, "servicingstack")), "deleting servicingstack");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(_environment.HostApplicationPath, "syncroclr")), "deleting syncroclr");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(_environment.HostApplicationPath, "logdumper")), "deleting logdumper");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(_environment.HostApplicationPath, "svc")), "deleting svc");
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(Path.Combine(_environment.HostApplicationPath, "cli")), "deleting cli");
		}

		/// <summary>
		/// Runs synchronously despite the Task return type. Exceptions are logged as a warning and
		/// a completed task is returned, so awaiting callers never see a failure. Plist and folder
		/// cleanup runs whether or not the service was found.
		/// </summary>
		public Task DeleteSelfHostUpdaterDaemonIfNeeded()
		{
			try
			{
				var servicesInfo = _processTools.GetServices();
				var updaterService = servicesInfo.FirstOrDefault(p => p.Name == "com.callator.host.updater");
				if (updaterService == null)
					_logger.Information("com.callator.host.updater not found");
				else
				{
					var executed = _processTools.EnsureServiceStopped("com.callator.host.updater");
					_logger.Information("service com.callator.host.updater stop result: {result}", executed);
				}

				CleanUpSelfHostUpdater();
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Failed to delete existing self host updater");
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Removes the updater's LaunchDaemon plist and its selfupdater folder; called before each
		/// new attempt and after a failed self update.
		/// </summary>
		private void CleanUpSelfHostUpdater()
		{
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile("/Library/LaunchDaemons/com.callator.host.updater.plist"),
				"delete plist for host self updater");
			var binPath = GetSelfUpdaterFolderPath();
			ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteDirectoryIfExist(binPath), "delete directory of host self updater");
		}

		private string GetSelfUpdaterFolderPath()
		{
			return Path.Combine(_environment.HostApplicationPath, "selfupdater");
		}

		private async Task ChmodForExecutables(string appPath, string appName)
		{
			// First throws when no installable application with this name is known, which fails
			// the install after extraction has already happened.
			var application = (await _applicationsProvider.GetAllKnownApplications())
				.First(p => p.Name == appName && !p.NotInstallable);

			// When Executables is null, only FileName is made executable; mode 755 gives the owner
			// full access and everyone else read and execute.
			var executables = application.Executables ?? new[] { application.FileName };
			foreach (var executable in executables)
			{
				var executablePath = Path.Combine(appPath, executable);
				await _processTools.ChmodToPathAsync(executablePath, "755");
			}
		}

		/// <summary>
		/// Executables are changed first, then meta/version.json.
		/// </summary>
		private async Task ChmodForInternalFiles(PublicApplicationVersionInfo app, string path)
		{
			await ChmodForExecutables(path, app.Name);
			await ChmodForVersionJson(path);
		}

		private async Task ChmodForVersionJson(string appPath)
		{
			// Mode 644 leaves version.json readable by everyone but writable only by the owner.
			var versionJsonPath = Path.Combine(appPath, "meta", "version.json");
			await _processTools.ChmodToPathAsync(versionJsonPath, "644");
		}

		/// <summary>
		/// The archive is moved, replacing any earlier AppsStorage/{Name}.zip. TryToApplyDiffUpdate
		/// later uses this file as the delta basis, and InstallPreloadedApplicationIfNeeded uses it
		/// as the reinstall source.
		/// </summary>
		private void CopyAppToAppsStorage(PublicApplicationVersionInfo app, string applicationArchivePath)
		{
			ActionExtensions.SafeInvoke(() =>
			{
				var targetArchivePath = Path.Combine(_environment.AppsStorage, app.Name + ".zip");
				_fileSystemTools.CreateDirectoryIfNotExist(_environment.AppsStorage);
				_fileSystemTools.MoveFile(applicationArchivePath, targetArchivePath, true);
				_logger.Information("Installation completed. Application copied from {from} to {to}", applicationArchivePath, targetArchivePath);
			}, $"Copy application {app.Name} to app storage after installation");
		}

		private async Task CopyScriptFile(string appPath, string fileName, string targetPathCommand)
		{
			var sourcePath = Path.Combine(appPath, "scripts", fileName);
			// targetPathCommand is run as a process, and its trimmed output is the destination
			// folder; output "/opt/tools\n" puts the script at /opt/tools/{fileName}.
			var targetPathToFile = _processTools.CreateProcessAndGetOutput(targetPathCommand).Trim();
			var targetPath = Path.Combine(targetPathToFile, fileName);
			// Missing parent folders are created and an existing file is overwritten before the
			// script is made executable with 755.
			_fileSystemTools.CreateDirectoriesAlongFilePath(targetPath);
			_fileSystemTools.CopyFile(sourcePath, targetPath, true);
			_logger.Information("Script file was copied from {from} to {to}", sourcePath, targetPath);

			await _processTools.ChmodToPathAsync(targetPath, "755");
			_logger.Information("Access rights were changed for {scriptFile}", targetPath);
		}

		/// <summary>
		/// Each pass first tries a delta update and returns its rebuilt archive when one is
		/// produced; otherwise it downloads the full archive to DownloadPath/{Name}.zip.
		/// </summary>
		public async Task<string> DownloadApplication(PublicApplicationVersionInfo app)
		{
			var downloadAttempt = 0;
			while (true)
				try
				{
					_logger.Information("Download new app {appName}", app.Name);

					// TryToApplyDiffUpdate catches its own errors and returns null, so delta
					// failures never count as download attempts; each retry tries the delta again.
					var diffResult = await TryToApplyDiffUpdate(app);
					if (!string.IsNullOrEmpty(diffResult))
						return diffResult;

					var downloadPath = Path.Combine(_environment.DownloadPath);
					_fileSystemTools.CreateDirectoryIfNotExist(downloadPath);
					_logger.Information("Downloading app from {source} to {target}", app.AppUrl, downloadPath);
					// An earlier file of the same name is removed so the download writes a fresh
					// file.
					_fileSystemTools.DeleteFile(Path.Combine(_environment.DownloadPath, app.Name + ".zip"));
					var downloadedPath = await app.AppUrl.DownloadFileAsync(_environment.DownloadPath, app.Name + ".zip");
					_logger.Information("Downloaded app from {source} to {target}", app.AppUrl, downloadedPath);
					return downloadedPath;
				}
				catch (Exception e)
				{
					// The counter rises only on failure, and the twelfth failure throws: at most
					// twelve passes with eleven five-minute waits, 55 minutes, between them.
					downloadAttempt++;
					if (downloadAttempt > 11)
						throw new DownloadBrinefenException("Failed to download new version", e);

					await Task.Delay(TimeSpan.FromMinutes(5));
				}
		}

		/// <summary>
		/// Compares Version, Name and Platform from the archive's own metadata with the requested
		/// values.
		/// </summary>
		private void EnsureApplicationMetadataIsCorrect(string applicationArchivePath, PublicApplicationVersionInfo targetAppInfo)
		{
			var actualApplicationMetadata = _applicationVersionInfoExtractService.ExtractApplicationVersionInfoFromArchive(applicationArchivePath);

			// When extraction returns null, each compared value becomes null, so any non-null
			// requested field makes the check fail and throw.
			if (actualApplicationMetadata?.Version != targetAppInfo.Version
				|| actualApplicationMetadata?.Name != targetAppInfo.Name
				|| actualApplicationMetadata?.Platform != targetAppInfo.Platform
			   )
				throw new ApplicationException($"Downloaded app version info ({actualApplicationMetadata}) different from requested ({targetAppInfo})");
		}

		/// <summary>
		/// Extraction overwrites files already in the selfupdater folder. Each chmod runs inside
		/// its own SafeInvokeAsync with a label, and the folder path is returned for registration.
		/// </summary>
		private async Task<string> ExtractSelfHostUpdater(string archivePath)
		{
			var destPath = GetSelfUpdaterFolderPath();
			_logger.Information("extracting host to self updater path {path}", destPath);
			_fileSystemTools.CreateDirectoryIfNotExist(destPath);
			_fileSystemTools.ExtractZipArchiveToDirectory(archivePath, destPath, true);

			var exePath = Path.Combine(destPath, "EvroBex.Host");
			await ActionExtensions.SafeInvokeAsync(async () => { await _processTools.ChmodToPathAsync(exePath, "755"); },
				$"grant executable permissions to \"{exePath}\"");

			var versionJsonPath = Path.Combine(destPath, "meta", "version.json");
			await ActionExtensions.SafeInvokeAsync(async () => { await _processTools.ChmodToPathAsync(versionJsonPath, "644"); },
				$"grant read permissions to \"{versionJsonPath}\"");

			return destPath;
		}

		/// <summary>
		/// Standalone apps keep one fixed folder that is swapped through a temp folder; other apps
		/// get a new folder per version.
		/// </summary>
		private async Task InstallApp(PublicApplicationVersionInfo app, string applicationArchivePath)
		{
			if (app.Standalone)
				await InstallStandaloneApp(app, applicationArchivePath);
			else
				await InstallVersionedApp(app, applicationArchivePath);
		}

		/// <summary>
		/// Reinstalls an app from AppsStorage/{appName}.zip when its target folder is absent. It
		/// logs and returns when there is no archive, no readable version info, or the folder
		/// already exists. Errors are logged, so the caller goes on with the next name.
		/// </summary>
		private async Task InstallPreloadedApplicationIfNeeded(string appName)
		{
			try
			{
				var archivePath = Path.Combine(_environment.AppsStorage, appName + ".zip");
				if (!_fileSystemTools.IsFileExists(archivePath))
				{
					_logger.Information("No archive found for the app {appName}", appName);
					return;
				}

				var archiveAppInfo = _applicationVersionInfoExtractService.ExtractApplicationVersionInfoFromArchive(archivePath);
				if (archiveAppInfo == null)
				{
					_logger.Information("No information about version of the app {appName}", appName);
					return;
				}

				// For a standalone app the folder has no version in its name, so any existing
				// folder counts as installed, whatever version it holds.
				var targetAppPath = GetTargetAppPath(archiveAppInfo);
				if (_fileSystemTools.IsDirectoryExists(targetAppPath))
				{
					_logger.Information("The app {appName} with version {version} already installed", appName,
						archiveAppInfo.Version);
					return;
				}

				// This is the same install path as a fresh download, so it also restarts the app
				// and runs its post-install commands.
				await InstallApp(archiveAppInfo, archivePath);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to install preloaded applications");
			}
		}

		/// <summary>
		/// Example: Name "svc" with Version 1.2.3 gives ApplicationsRootPath/svc-1.2.3 for a
		/// versioned app and ApplicationsRootPath/svc for a standalone one.
		/// </summary>
		private string GetTargetAppPath(PublicApplicationVersionInfo applicationVersionInfo)
		{
			return Path.Combine(_environment.ApplicationsRootPath,
				applicationVersionInfo.Standalone ? applicationVersionInfo.Name : $"{applicationVersionInfo.Name}-{applicationVersionInfo.Version}");
		}

		/// <summary>
		/// Files are extracted and prepared in "{path}-update" first, so the live folder is deleted
		/// only after the new files, permissions and ready marker exist.
		/// </summary>
		private async Task InstallStandaloneApp(PublicApplicationVersionInfo applicationVersionInfo, string applicationArchivePath)
		{
			var path = GetTargetAppPath(applicationVersionInfo);
			var tempPath = path + "-update";
			_logger.Information("Installing version {version} for app {appName} to {path} from {from}",
				applicationVersionInfo.Version, applicationVersionInfo.Name, path, applicationArchivePath);
			// Leftovers from an interrupted earlier update are removed so extraction starts from
			// an empty folder.
			_fileSystemTools.DeleteDirectoryIfExist(tempPath);
			_fileSystemTools.ExtractZipArchiveToDirectory(applicationArchivePath, tempPath);
			await ChmodForInternalFiles(applicationVersionInfo, tempPath);
			_logger.Information("App {appName} version {version} extracted to {path} from {from}",
				applicationVersionInfo.Name, applicationVersionInfo.Version, tempPath, applicationArchivePath);

			var readyMarkerPath = Path.Combine(tempPath, "ready");
			// The empty "ready" file is written inside the temp folder, so the copy below carries
			// it into the final folder.
			await _fileSystemTools.WriteAllTextAsync(readyMarkerPath,"", true);
			_logger.Information("Ready marker created at path {path}", readyMarkerPath);

			// Between this delete and the copy, the app folder does not exist.
			_fileSystemTools.DeleteDirectoryIfExist(path);
			_fileSystemTools.CopyDirectory(tempPath, path, true);
			_fileSystemTools.DeleteDirectoryIfExist(tempPath);
			_logger.Information("App {appName} version {version} moved from {tempPath} to {path}",
				applicationVersionInfo.Name, applicationVersionInfo.Version, tempPath, path);

			// Runs after extraction because the archive file is moved away from its download path
			// here.
			CopyAppToAppsStorage(applicationVersionInfo, applicationArchivePath);

			// The restart comes after the archive is stored; post-install commands then run
			// against the final folder.
			await _applicationHandlerService.RestartApp(applicationVersionInfo.Name);
			await InvokePostInstallCommands(applicationVersionInfo, path);
		}

		/// <summary>
		/// Extracts straight into the per-version folder, which is wiped first; folders of other
		/// versions are left untouched.
		/// </summary>
		private async Task InstallVersionedApp(PublicApplicationVersionInfo applicationVersionInfo, string applicationArchivePath)
		{
			var path = GetTargetAppPath(applicationVersionInfo);
			_logger.Information("Installing version {version} for app {appName} to {path} from {from}",
				applicationVersionInfo.Version, applicationVersionInfo.Name, path, applicationArchivePath);
			_fileSystemTools.DeleteDirectoryIfExist(path);
			_fileSystemTools.ExtractZipArchiveToDirectory(applicationArchivePath, path);
			await ChmodForInternalFiles(applicationVersionInfo, path);
			_logger.Information("App {appName} version {version} to {path} from {from}",
				applicationVersionInfo.Name, applicationVersionInfo.Version, path, applicationArchivePath);

			var readyMarkerPath = Path.Combine(path, "ready");
			// FileCreate returns a stream that is disposed at once, leaving an empty "ready" file
			// that exists only after extraction and chmod succeeded.
			_fileSystemTools.FileCreate(readyMarkerPath).Dispose();
			_logger.Information("Ready marker created at path {path}", readyMarkerPath);

			CopyAppToAppsStorage(applicationVersionInfo, applicationArchivePath);

			await _applicationHandlerService.RestartApp(applicationVersionInfo.Name);
			await InvokePostInstallCommands(applicationVersionInfo, path);
		}

		/// <summary>
		/// Only CopyScriptToDefaultPath is carried out; any other command value reaches the default
		/// branch, is logged as an error and skipped without throwing.
		/// </summary>
		private async Task InvokePostInstallCommand(InstallCommand postInstallCommand, string appPath)
		{
			switch (postInstallCommand.Command)
			{
				case InstallCommandEnum.CopyScriptToDefaultPath:
					await CopyScriptFile(appPath, postInstallCommand.FileName, postInstallCommand.TargetPathCommand);
					break;
				default:
					_logger.Error("Trying to execute unsupported post install command {@command} in path {path}", postInstallCommand, appPath);
					break;
			}
		}

		/// <summary>
		/// For the app named "svc", the host agent is stopped globally, then stopped and started
		/// again for the users currently running the UI; with no such users it stays stopped.
		/// </summary>
		private async Task InvokePostInstallCommands(PublicApplicationVersionInfo app, string appPath)
		{
			if (app.Name == "svc")
			{
				_logger.Information("going to restart ui agent");
				// The user list is materialized once so the stop and the start act on the same
				// users.
				var activeUsersEnumerable = await _processTools.GetAllUiUsersRunningEvroBex();
				var activeUsers = activeUsersEnumerable.ToList();
				_processTools.EnsureServiceStopped("com.callator.host.agent");
				if (activeUsers.Any())
				{
					var stopped = _processTools.EnsureServiceStopped("com.callator.host.agent", activeUsers);
					var restartUiAgentResult = _processTools.EnsureServiceStartedAtLeastForOneUser("com.callator.host.agent", activeUsers);
					_logger.Information("restart ui agent result: stopped - {stopped}, started - {started}", stopped, restartUiAgentResult);
				}
			}
			else
			{
				_logger.Information("No custom post install commands defined for app {appName}", app.Name);
			}

			// meta/install.json is optional; a missing file or a null read result ends the method
			// here.
			var postInstallCommandFile = Path.Combine(appPath, "meta", "install.json");
			if (!_fileSystemTools.IsFileExists(postInstallCommandFile))
				return;

			var installCommands = _fileSystemTools.ReadAllTextAs<InstallCommand[]>(postInstallCommandFile);
			if (installCommands == null)
				return;

			// Only AfterInstall-stage commands run, in file order, each awaited before the next.
			foreach (var postInstallCommand in installCommands.Where(p => p.Stage == InstallCommandStage.AfterInstall))
				await InvokePostInstallCommand(postInstallCommand, appPath);
		}

		/// <summary>
		/// Logs a file's Base64 MD5 and, when available, the version from its archive metadata. Any
		/// failure is logged rather than thrown, so this logging cannot abort the delta update that
		/// calls it.
		/// </summary>
		private async Task LogAppZipFileInformation(string filePath)
		{
			try
			{
				using var md5 = System.Security.Cryptography.MD5.Create();
				string md5Hash;
				await using (var readStream = _fileSystemTools.OpenFile(filePath))
				{
					var hash = await md5.ComputeHashAsync(readStream);
					md5Hash = Convert.ToBase64String(hash);
				}
				// For paths ending in "octodiff" no version extraction is tried, and the version
				// is logged as null.
				var applicationVersionInfo = filePath.EndsWith("octodiff") ? null : ActionExtensions.SafeInvoke(() =>
				{
					return _applicationVersionInfoExtractService.ExtractApplicationVersionInfoFromArchive(filePath);
				}, "Failed to extract app version from " + filePath);

				_logger.Information("ZipAppFile info for [{filePath}]: md5: {md5Hash}, version: {version}", filePath, md5Hash, applicationVersionInfo?.Version);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to log application zip file information for file {filePath}", filePath);
			}
		}

		/// <summary>
		/// Copies the plist from the extracted meta folder into /Library/LaunchDaemons, overwriting
		/// any existing one, and then starts the service; destPath must already hold the extracted
		/// updater.
		/// </summary>
		private void RegisterAndRunUpdaterDaemon(string destPath)
		{
			_logger.Information("registering and running daemon");
			var launchDaemonFilePath = Path.Combine(destPath, "meta", "com.callator.host.updater.plist");
			var launchDaemonFileTargetPath = Path.Combine("/Library", "LaunchDaemons", "com.callator.host.updater.plist");
			_fileSystemTools.CopyFile(launchDaemonFilePath, launchDaemonFileTargetPath, true);
			_processTools.EnsureServiceStarted("com.callator.host.updater");
		}

		/// <summary>
		/// Returns the path of the rebuilt archive, or null whenever the delta cannot be used,
		/// which makes DownloadApplication fall back to the full download.
		/// </summary>
		private async Task<string> TryToApplyDiffUpdate(PublicApplicationVersionInfo newAppVersion)
		{
			try
			{
				Version currentAppVersion;
				// The host's current version comes from the running process; other apps use the
				// version reported by the application handler service.
				if (newAppVersion.Name == "host")
				{
					currentAppVersion = await _applicationInfoTools.GetCurrentApplicationVersionAsync();
				}
				else
				{
					currentAppVersion = _applicationHandlerService.ApplicationsVersionInfo
						.FirstOrDefault(p => p.Name == newAppVersion.Name)?.Version;
					if (currentAppVersion == null)
					{
						_logger.Information("Cant find current installed version for app {appName}", newAppVersion.Name);
						return null;
					}
				}

				// The delta applies to exactly one base version; e.g. DeltaWithVersion 1.4.0 with
				// 1.3.9 installed returns null.
				if (currentAppVersion != newAppVersion.DeltaWithVersion)
				{
					_logger.Information("Cant apply delta for version {newVersion} for current version {currentVersion} for {app}",
						newAppVersion.DeltaWithVersion, currentAppVersion, newAppVersion.Name);
					return null;
				}

				// The stored archive is copied into DownloadPath and the copy serves as the basis;
				// the file in AppsStorage is only read.
				var currentAppPath = Path.Combine(_environment.AppsStorage, newAppVersion.Name + ".zip");
				var workingCurrentAppPath = Path.Combine(_environment.DownloadPath, newAppVersion.Name + ".zip");
				_fileSystemTools.DeleteFile(workingCurrentAppPath);
				_fileSystemTools.CopyFile(currentAppPath, workingCurrentAppPath, true);
				_logger.Information("Copied current app from {from} to working diff path {to}", currentAppPath, workingCurrentAppPath);

				var diffPath = await newAppVersion.DeltaUrl.DownloadFileAsync(_environment.DownloadPath);
				_logger.Information("Diff path downloaded {diffPath}", diffPath);

				// The name {Name}-{Version}.zip keeps the result from colliding with the working
				// copy {Name}.zip in the same folder.
				var resultPath = Path.Combine(_environment.DownloadPath, $"{newAppVersion.Name}-{newAppVersion.Version}.zip");

				// With SkipHashCheck false, Octodiff checks the patched output against the hash
				// carried in the delta and throws on a mismatch, which the handlers below turn
				// into null.
				var deltaApplier = new DeltaApplier { SkipHashCheck = false };

				await using (var basisStream = new FileStream(workingCurrentAppPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					await using (var deltaStream = new FileStream(diffPath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						await using (var newFileStream = new FileStream(resultPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
						{
							await LogAppZipFileInformation(diffPath);
							await LogAppZipFileInformation(workingCurrentAppPath);
							deltaApplier.Apply(basisStream,
								new BinaryDeltaReader(deltaStream, new ConsoleProgressReporter()), newFileStream);
							// The delta and the working copy are removed once the new archive is
							// written, so only the result stays in DownloadPath.
							_fileSystemTools.DeleteFile(diffPath);
							_fileSystemTools.DeleteFile(workingCurrentAppPath);

							_logger.Information("delta applied. Result file at path {result}", resultPath);
							return resultPath;
						}
					}
				}
			}
			catch (IOException e)
			{
				// IOException is logged as a warning and other errors go through the Flurl-aware
				// helper; both paths return null.
				_logger.Warning(e, "Failed to apply diff update for app {@newAppVersion}", newAppVersion);
				return null;
			}
			catch (Exception e)
			{
				_logger.FlurlAsWarningOtherwiseError(e, "Failed to apply diff update for app {@newAppVersion}", newAppVersion);
				return null;
			}
		}

		/// <summary>
		/// Returns only if this process is still alive after about ten minutes: it polls every 30
		/// seconds, roughly 20 times. A successful updater terminates the process during this wait.
		/// </summary>
		private async Task WaitToStopByUpdater()
		{
			var maximumWaitTimeSpan = TimeSpan.FromMinutes(10);
			var stopWatch = Stopwatch.StartNew();
			while (stopWatch.Elapsed < maximumWaitTimeSpan)
			{
				_logger.Information("waiting for stop by self host updater");
				await Task.Delay(TimeSpan.FromSeconds(30));
			}

			stopWatch.Stop();
			_logger.Warning("Process alive after {Elapsed} running self host updater", stopWatch.Elapsed.ToHumanReadableString());
		}
	}
}
