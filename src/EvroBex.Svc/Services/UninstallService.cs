/*
 * Removes the agent from the machine by installing and starting a separate launchd uninstaller
 * daemon. Two paths lead there: a desktop message, which uninstalls at once, and the parameterless
 * Invoke, which first asks the backend whether the device is still active and uninstalls only when
 * it is not. The daemon setup stops any running uninstaller, copies its plist into the system
 * daemon folder, makes root its owner and starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Tools;
using IProcessTools = EvroBex.Core.Tools.IProcessTools;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services
{
    public class UninstallService : IUninstallService, IDesktopMessageHandler
    {
        private readonly IBackendApi _backendApi;
        private readonly IFileSystemTools _fileSystemTools;
        private readonly ILogger _logger;
        private readonly IProcessTools _processTools;

        public UninstallService(ILogger logger, IBackendApi backendApi, IFileSystemTools fileSystemTools,
            IProcessTools processTools)
        {
            _logger = logger;
            _backendApi = backendApi;
            _fileSystemTools = fileSystemTools;
            _processTools = processTools;
        }

        public DesktopMessageTypes[] MessageTypes { get; } = { DesktopMessageTypes.UninstallBrinefen };

        /// <summary>
        /// The desktop request skips the debug and active-status checks made by the parameterless
        /// Invoke.
        /// </summary>
        public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
        {
            await UninstallBrinefen();
        }

        public async Task Invoke()
        {
            try
            {
                if (DebugHelper.IsDebug)
                    return;
                //stop uninstall for online devices
                var activeStatus = await _backendApi.GetActiveStatus();
                // A null status means the server gave no answer, so nothing is removed.
                if (activeStatus == null)
                {
                    _logger.Information("Server unavailable. Can't check active status. Skip uninstalling");
                    return;
                }

                // Only Active equal to true stops here; any other value goes on to uninstall.
                if (activeStatus.Active == true)
                {
                    _logger.Information("Device status is active. Do not uninstall");
                    return;
                }

                await UninstallBrinefen();
                // The error below is logged only if this process is still running five minutes
                // after the uninstaller daemon was started.
                await Task.Delay(TimeSpan.FromMinutes(5));
                _logger.Error("Failed to uninstall. Process still alive");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to invoke uninstall script");
            }
        }

        private async Task UninstallBrinefen()
        {
            _logger.Information("Uninstalling brinefen");
            var uninstallerPlistName = "com.syncromsp.uninstaller.plist";
            // The uninstaller service is stopped before its plist is overwritten, and is started
            // again only after the copy and the ownership change.
            _processTools.EnsureServiceStopped("com.syncromsp.uninstaller");
            // The plist ships in a meta folder one level above the assembly's directory.
            var source = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "meta",
                uninstallerPlistName);
            var target = "/Library/LaunchDaemons/" + uninstallerPlistName;
            // Passing true overwrites a plist left by an earlier run.
            _fileSystemTools.CopyFile(source, target, true);
            _logger.Information("Uninstaller plist was copied from {source} to {target}", source, target);
            // The relative file name resolves inside /Library/LaunchDaemons, which is given as the
            // working directory; launchd requires daemon plists there to be owned by root.
            await _processTools.CreateProcessAndGetOutputAsync("chown root " + uninstallerPlistName,
                "/Library/LaunchDaemons");
            _processTools.EnsureServiceStarted("com.syncromsp.uninstaller");
            _logger.Information("Uninstaller daemon was started");
        }
    }
}
