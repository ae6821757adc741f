/*
 * Detects and installs the Bitdefender macOS antivirus as one managed application, plugged into
 * ManagedApplicationBase through the Name, Install, IsInstalled and OnSuccessfulInstall overrides.
 * Install first checks that the device option storage in the instance summary enables Bitdefender.
 * DownloadInstaller then picks an architecture-specific URL, stores the local path in
 * _installerPath, and fetches the file if it is not already on disk. Install then attaches the
 * disk image in a temp directory and runs the matching package with the system installer,
 * detaching and removing whatever it created on the way out. Detection matches the
 * installed-applications list by both name and vendor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using Serilog.Events;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Models.NativeInfo;
using EvroBex.Contracts.Models.SystemInfo;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Tools;

namespace EvroBex.Svc.Services.ManagedApplication
{
    public class ManagedBitDefender : ManagedApplicationBase, IManagedBitDefender
    {
        /// <summary>
        /// IsInstalled only counts an entry whose Name equals this value and whose Vendor is
        /// exactly 'Bitdefender SRL'.
        /// </summary>
        private const string AppName = "EndpointSecurityforMac";

        private readonly IBackendApi _backendApi;
        private readonly IEnvironment _environment;
        private readonly IInstalledApplicationsService _installedApplicationsService;
        private readonly IInstanceSummaryService _instanceSummaryService;
        private readonly IMacosNativeInfoService _macosNativeInfoService;
        /// <summary>
        /// DownloadInstaller sets this and Install reads it when attaching the image, so
        /// DownloadInstaller must succeed first.
        /// </summary>
        private string _installerPath;
        /// <summary>
        /// Incremented on every Install call and never reset. From the third try on, failures log
        /// at Error: tries 1 and 2 log a warning, and try 3 logs an error.
        /// </summary>
        private int _installTries;

        public ManagedBitDefender(ILogger logger, IInstanceSummaryService instanceSummaryService,
            IEnvironment environment, IProcessTools processTools,
            IInstalledApplicationsService installedApplicationsService,
            IBackendApi backendApi, IMacosNativeInfoService macosNativeInfoService)
            : base(logger, processTools)
        {
            _instanceSummaryService = instanceSummaryService;
            _environment = environment;
            _installedApplicationsService = installedApplicationsService;
            _backendApi = backendApi;
            _macosNativeInfoService = macosNativeInfoService;
        }

        protected override string Name => "Bitdefender";

        public async Task<Antivirus> DetectInstalled()
        {
            // Returns null rather than an Antivirus when the app is absent. The exception
            // IsInstalled throws for a null app list is not caught here.
            return !await IsInstalled() ? null : new Antivirus(Name);
        }

        protected override async Task<bool> Install()
        {
            _installTries++;

            var instanceSummary = await _instanceSummaryService.GetInstanceSummary(false);

            // A null anywhere along the option chain counts as disabled, because the test compares
            // against true.
            if (instanceSummary?.Device?.BrinefenOptionStorage?.BitdefenderEnabled != true)
            {
                Log("BitDefender is not enabled. No need to install", LogEventLevel.Information);
                return false;
            }

            if (!await DownloadInstaller())
            {
                return false;
            }

            // These flags record which steps succeeded, so the finally block undoes only those
            // steps, detaching the image before deleting its directory.
            var mountPointCreated = false;
            var installerMounted = false;
            var mountPoint = string.Empty;
            try
            {
                Log("create temp mount point", LogEventLevel.Information);
                // mountPoint receives the command's output, which is the directory path that
                // mktemp prints.
                if (!ExecuteCommand("mktemp -d /private/tmp/bitdefender.XXXX", out mountPoint))
                {
                    Log("create temp mount point failed", _installTries > 2 ? LogEventLevel.Error : LogEventLevel.Warning);
                    return false;
                }

                mountPointCreated = true;

                Log("mount bitdefender image to the '{mountPoint}'", mountPoint, LogEventLevel.Information);
                // -nobrowse hides the volume from Finder, -noverify skips checksum verification of
                // the image, and -noautoopen stops a window from opening.
                if (!ExecuteCommand(
                        $"hdiutil attach \"{_installerPath}\" -mountpoint \"{mountPoint}\" -nobrowse -noverify -noautoopen"))
                {
                    Log("mount bitdefender image failed", _installTries > 2 ? LogEventLevel.Error : LogEventLevel.Warning);
                    return false;
                }

                installerMounted = true;

                Log("install the package", LogEventLevel.Information);
                var osArchitecture = await _macosNativeInfoService.GetOsArchitecture();
                // Any architecture other than x86_64 gets the arm package. DownloadInstaller has
                // already thrown for anything other than x86_64 and arm64.
                var packageName = osArchitecture == OsArchitecture.x86_64 ? "antivirus_for_mac.pkg" : "antivirus_for_mac_arm.pkg";
                if (!ExecuteCommand($"sudo installer -dumplog -verbose -pkg \"{mountPoint}/{packageName}\" -target /"))
                {
                    Log("install the package failed", _installTries > 2 ? LogEventLevel.Error : LogEventLevel.Warning);
                    return false;
                }
            }
            finally
            {
                // The results of detach and rm are ignored, so a failed cleanup never changes what
                // Install returns.
                if (installerMounted)
                {
                    Log("unmount bitdefender image", LogEventLevel.Information);
                    ExecuteCommand($"hdiutil detach \"{mountPoint}\"");
                }

                if (mountPointCreated)
                {
                    Log("delete temp mount point", LogEventLevel.Information);
                    ExecuteCommand($"rm -rf \"{mountPoint}\"");
                }
            }

            Log("installation finished successfully", LogEventLevel.Information);

            // Pauses 60 seconds and then reloads the installed-applications list, so later
            // IsInstalled calls query a refreshed list.
            await Task.Delay(TimeSpan.FromSeconds(60));
            await _installedApplicationsService.Reload();

            return true;
        }

        protected override async Task<bool> IsInstalled()
        {
            var installedApps = await _installedApplicationsService.GetInstalledApplications();
            if (installedApps == null)
            {
                // A null list is raised as an error instead of being read as 'not installed', so
                // callers get an exception rather than a false negative.
                throw new BrinefenException("List of installed applications is empty");
            }

            return installedApps.Any(p => p.Name == AppName &&
                                          p.Vendor == "Bitdefender SRL");
        }

        protected override async Task OnSuccessfulInstall()
        {
            await base.OnSuccessfulInstall();
            
            // The backend event is sent after the base handling. Any exception from it propagates,
            // whereas ManagedWebRoot catches its equivalent.
            await _backendApi.SendBitDefenderInstalledEvent();
        }

        private async Task<bool> DownloadInstaller()
        {
            // The instance summary is fetched again here rather than passed in from Install.
            var instanceSummary = await _instanceSummaryService.GetInstanceSummary(false);

            var osArchitecture = await _macosNativeInfoService.GetOsArchitecture();
            var optionStorage = instanceSummary?.Device?.BrinefenOptionStorage;
            // Any other architecture throws ArgumentOutOfRangeException, which propagates out of
            // Install.
            var url = osArchitecture switch
            {
                OsArchitecture.x86_64 => optionStorage?.BitdefenderInstallerUrlMac,
                OsArchitecture.arm64 => optionStorage?.BitdefenderInstallerUrlMacM1,
                _ => throw new ArgumentOutOfRangeException()
            };
            
            if (string.IsNullOrEmpty(url))
            {
                Log("installer url is not provided", _installTries > 2 ? LogEventLevel.Error : LogEventLevel.Warning);
                return false;
            }

            Log("installer url: '{url}'", url, LogEventLevel.Information);

            // The predicted file name is combined with DownloadPath. The existence checks before
            // and after the download rely on DownloadFileAsync saving under this same name.
            var downloadedFileName = await url.GetDownloadedFileName();
            _installerPath = Path.Combine(_environment.DownloadPath, downloadedFileName);
            Log("installer will be downloaded to '{installerPath}'", _installerPath, LogEventLevel.Information);

            // An existing file of that name is reused as it is, whatever its content.
            if (File.Exists(_installerPath))
            {
                Log("installer is already downloaded", LogEventLevel.Information);
                return true;
            }

            await url.DownloadFileAsync(_environment.DownloadPath);

            // A missing file after the download makes Install return false without mounting
            // anything.
            if (!File.Exists(_installerPath))
            {
                Log("installer failed to download", LogEventLevel.Information);
                return false;
            }

            return true;
        }
    }
}
