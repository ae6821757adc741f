/*
 * Detects and installs the Webroot SecureAnywhere macOS antivirus as a managed application.
 * Whether the OS is at least 10.15 is decided once, in the constructor, and selects both the
 * installer URL and the install procedure. Install requires the Webroot flag and a non-empty key
 * from the device option storage and downloads the disk image into DownloadPath unless it is
 * already there. It then mounts the image in a temp directory and either copies the app into
 * /Applications and runs it with the key, or runs the bundled installer with the key directly.
 * Detection and the post-install event read the instance ID, device ID and version from the
 * agent's plist, and failures there are logged as warnings rather than failing the caller.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;
using Serilog;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using Serilog.Events;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Models.SystemInfo;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Tools;
using System.IO;
using System.Threading;
using System.Xml.XPath;

namespace EvroBex.Svc.Services.ManagedApplication
{
    public class ManagedWebRoot : ManagedApplicationBase, IManagedWebRoot
    {
        private const string AppName = "Webroot SecureAnywhere";

        /// <summary>
        /// DownloadInstaller picks one of these two URLs by _osVersionAtLeastCatalina and takes the
        /// local file name from the last path segment, for example WSAMACSME.dmg.
        /// </summary>
        private const string WebrootInstallerUrlBeforeCatalina =
            "http://anywhere.webrootcloudav.com/zerol/wsamac.dmg";

        private const string WebrootInstallerUrlStartingFromCatalina =
            "https://mac.webrootmultiplatform.com/production/wsa-mac/10.15/latest/WSAMACSME.dmg";

        /// <summary>
        /// Read by GetWebRootIdentifiers with an XML loader, so the file has to be an XML property
        /// list for parsing to succeed.
        /// </summary>
        private const string WebRootPlistPath = "/Library/Application Support/Webroot/WRAgentData.plist";

        private readonly IBackendApi _backendApi;
        private readonly IEnvironment _environment;
        private readonly IFileSystemTools _fileSystemTools;
        private readonly IInstalledApplicationsService _installedApplicationsService;
        private readonly IInstanceSummaryService _instanceSummaryService;

        /// <summary>
        /// Fixed at construction. Version 10.14.6 compares below 10.15 and takes the older URL and
        /// procedure, while 10.15 or 11.0 take the newer ones.
        /// </summary>
        private readonly bool _osVersionAtLeastCatalina;
        /// <summary>
        /// DownloadInstaller sets this before either install procedure attaches the image from it.
        /// </summary>
        private string _installerPath;

        public ManagedWebRoot(ILogger logger, IInstanceSummaryService instanceSummaryService,
            IEnvironment environment, IProcessTools processTools,
            IInstalledApplicationsService installedApplicationsService,
            IBackendApi backendApi, IFileSystemTools fileSystemTools)
            : base(logger, processTools)
        {
            _instanceSummaryService = instanceSummaryService;
            _environment = environment;
            _installedApplicationsService = installedApplicationsService;
            _backendApi = backendApi;
            _fileSystemTools = fileSystemTools;

            _osVersionAtLeastCatalina = processTools.GetOsVersion() >= new Version(10, 15);
        }

        protected override string Name => "Webroot";

        public async Task<Antivirus> DetectInstalled()
        {
            if (!await IsInstalled())
            {
                return null;
            }

            // These stay null if reading the plist fails, so an installed Webroot is still
            // reported, just without identifiers.
            string instanceMid = null;
            string deviceMid = null;
            string version = null;
            try
            {
                (instanceMid, deviceMid, version) = await GetWebRootIdentifiers();
            }
            catch (Exception e)
            {
                Log("Can't get WebRoot identifiers", LogEventLevel.Warning, e);
            }

            // The Antivirus is named with the full AppName, not with the shorter Name property.
            return new Antivirus(AppName)
            {
                InstanceId = instanceMid,
                MachineId = deviceMid,
                Version = version
            };
        }

        protected override async Task<bool> IsInstalled()
        {
            var installedApps = await _installedApplicationsService.GetInstalledApplications();
            if (installedApps == null)
            {
                throw new BrinefenException("List of installed applications is empty");
            }

            // Matches by exact name only; the vendor is not checked.
            return installedApps.Any(p => p.Name == AppName);
        }

        protected override async Task<bool> Install()
        {
            var instanceSummary = await _instanceSummaryService.GetInstanceSummary(false);

            if (instanceSummary?.Device?.BrinefenOptionStorage?.WebRootEnabled != true)
            {
                Log("Webroot is not enabled. No need to install", LogEventLevel.Information);
                return false;
            }

            // Every link in this chain is non-null here, because the enabled check above passes
            // only when all of them are.
            var webRootKey = instanceSummary.Device.BrinefenOptionStorage.WebRootKey;
            if (string.IsNullOrEmpty(webRootKey))
            {
                Log("Webroot is enabled but key is not provided", LogEventLevel.Warning);
                return false;
            }

            if (!await DownloadInstaller())
            {
                return false;
            }

            // Either procedure returning false ends Install with false. Its cleanup has already
            // run inside that procedure.
            if (_osVersionAtLeastCatalina ? !InstallStartingFromCatalina(webRootKey) : !InstallBeforeCatalina(webRootKey))
            {
                return false;
            }

            Log("installation finished successfully", LogEventLevel.Information);

            // Pauses 60 seconds and then reloads the installed-applications list, so a later
            // IsInstalled check sees a refreshed list.
            await Task.Delay(TimeSpan.FromSeconds(60));
            await _installedApplicationsService.Reload();

            return true;
        }

        protected override async Task OnSuccessfulInstall()
        {
            await base.OnSuccessfulInstall();

            // Failures in reading the identifiers or in sending the event are logged and
            // swallowed, so the base success handling that already ran is kept.
            try
            {
                var (instanceMid, deviceMid, _) = await GetWebRootIdentifiers();

                await _backendApi.SendWebRootInstalledEvent(instanceMid, deviceMid);
            }
            catch (Exception e)
            {
                Log("Can't sent WebRoot installed event", LogEventLevel.Warning, e);
            }
        }

        private async Task<(string instanceMid, string deviceMid, string version)> GetWebRootIdentifiers()
        {
            // await using disposes the stream after the identifiers are read, even if loading or a
            // lookup throws.
            await using var plist = _fileSystemTools.OpenFile(WebRootPlistPath);
            var plistElement = await XElement.LoadAsync(plist,
                LoadOptions.None,
                CancellationToken.None);
            
            // Each XPath finds a key element with the given text under the nested dict and takes
            // the first string sibling after it, as in <key>Version</key><string>…</string>. A
            // missing key makes XPathSelectElement return null, and .Value then throws, which both
            // callers catch.
            var instanceMid = plistElement.XPathSelectElement("./dict/dict/key[.=\"InstanceMID\"]/following-sibling::string[1]")
                .Value;
            var deviceMid = plistElement.XPathSelectElement("./dict/dict/key[.=\"DeviceMID\"]/following-sibling::string[1]")
                .Value;
            var version = plistElement.XPathSelectElement("./dict/dict/key[.=\"Version\"]/following-sibling::string[1]")
                .Value;

            return (instanceMid, deviceMid, version);
        }

        private async Task<bool> DownloadInstaller()
        {
            var installerUrl = _osVersionAtLeastCatalina
                ? WebrootInstallerUrlStartingFromCatalina
                : WebrootInstallerUrlBeforeCatalina;
            var installerFileName = Path.GetFileName(installerUrl);
            _installerPath = Path.Combine(_environment.DownloadPath, installerFileName);
            
            Log("installer will be downloaded to '{installerPath}'", _installerPath, LogEventLevel.Information);

            if (File.Exists(_installerPath))
            {
                Log("installer is already downloaded", LogEventLevel.Information);
                return true;
            }

            // Flurl saves the file under DownloadPath. An HTTP error throws out of Install instead
            // of returning false.
            await installerUrl.DownloadFileAsync(_environment.DownloadPath);

            return true;
        }

        /// <summary>
        /// Older procedure: copies the app bundle out of the mounted image into /Applications, then
        /// runs the copied executable with install, the key code and -silent. The copy stays in
        /// /Applications after the image is detached.
        /// </summary>
        private bool InstallBeforeCatalina(string key)
        {
            var mountPointCreated = false;
            var installerMounted = false;
            var mountPoint = string.Empty;
            try
            {
                Log("create temp mount point", LogEventLevel.Information);
                if (!ExecuteCommand("mktemp -d /private/tmp/webroot.XXXX", out mountPoint))
                {
                    return false;
                }

                mountPointCreated = true;

                Log("mount image to the '{mountPoint}'", mountPoint, LogEventLevel.Information);
                if (!ExecuteCommand(
                        $"hdiutil attach \"{_installerPath}\" -mountpoint \"{mountPoint}\" -nobrowse -noverify -noautoopen"))
                {
                    return false;
                }

                installerMounted = true;

                Log("copy '.app' to the Applications folder", LogEventLevel.Information);
                // cp -R copies the whole .app bundle directory, not just one file.
                if (!ExecuteCommand($"cp -R \"{mountPoint}/Webroot SecureAnywhere.app\" /Applications"))
                {
                    return false;
                }

                Log("set license key", LogEventLevel.Information);
                if (!ExecuteCommand(
                        $"\"/Applications/Webroot SecureAnywhere.app/Contents/MacOS/Webroot SecureAnywhere\" install -keycode={key} -silent"))
                {
                    return false;
                }
            }
            finally
            {
                // Cleanup mirrors the steps that succeeded and ignores the command results, so it
                // never changes the return value.
                if (installerMounted)
                {
                    Log("unmount image", LogEventLevel.Information);
                    ExecuteCommand($"hdiutil detach \"{mountPoint}\"");
                }

                if (mountPointCreated)
                {
                    Log("delete temp mount point", LogEventLevel.Information);
                    ExecuteCommand($"rm -rf \"{mountPoint}\"");
                }
            }

            return true;
        }

        /// <summary>
        /// Newer procedure: runs the Installer binary inside the mounted image directly, without
        /// copying anything, so it must finish before the finally block detaches the image.
        /// </summary>
        private bool InstallStartingFromCatalina(string key)
        {
            var mountPointCreated = false;
            var installerMounted = false;
            var mountPoint = string.Empty;
            try
            {
                Log("create temp mount point", LogEventLevel.Information);
                if (!ExecuteCommand("mktemp -d /private/tmp/webroot.XXXX", out mountPoint))
                {
                    return false;
                }

                mountPointCreated = true;

                Log("mount image to the '{mountPoint}'", mountPoint, LogEventLevel.Information);
                if (!ExecuteCommand(
                        $"hdiutil attach \"{_installerPath}\" -mountpoint \"{mountPoint}\" -nobrowse -noverify -noautoopen"))
                {
                    return false;
                }

                installerMounted = true;

                Log("run installer", LogEventLevel.Information);
                // Here the space in the bundle name is backslash-escaped instead of the whole path
                // being quoted.
                if (!ExecuteCommand(
                        $"{mountPoint}/Webroot\\ SecureAnywhere.app/Contents/MacOS/Installer install -keycode={key} -language=en -silent"))
                {
                    return false;
                }
            }
            finally
            {
                // Detach comes before deleting the mount point directory, and each runs only if
                // its matching step succeeded.
                if (installerMounted)
                {
                    Log("unmount image", LogEventLevel.Information);
                    ExecuteCommand($"hdiutil detach \"{mountPoint}\"");
                }

                if (mountPointCreated)
                {
                    Log("delete temp mount point", LogEventLevel.Information);
                    ExecuteCommand($"rm -rf \"{mountPoint}\"");
                }
            }

            // Reached only when every step succeeded. Every early false return still runs the
            // cleanup above.
            return true;
        }
    }
}
