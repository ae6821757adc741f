using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services
{
    /// <summary>
    /// Sets the device up on its first start: creates it on the backend from the setupdata.json that the host's
    /// SetupDevice job wrote and stores its id in device.json
    /// </summary>
    public class SetupService
    {
        private readonly IBackendApi _backendApi;
        private readonly IDeviceConfigService _deviceConfigService;
        private readonly ISettingsPathEnvironment _environment;
        private readonly IFileSystemTools _fileSystemTools;
        private readonly ILogger _logger;
        private readonly IUiManagerServiceBase _uiManagerService;

        public SetupService(ILogger logger, IBackendApi backendApi, IDeviceConfigService deviceConfigService,
            ISettingsPathEnvironment environment, IFileSystemTools fileSystemTools, IUiManagerServiceBase uiManagerService)
        {
            _logger = logger;
            _backendApi = backendApi;
            _deviceConfigService = deviceConfigService;
            _environment = environment;
            _fileSystemTools = fileSystemTools;
            _uiManagerService = uiManagerService;
        }

        public async Task Initialize()
        {
            if (!string.IsNullOrEmpty(_deviceConfigService.DeviceUuid))
            {
                _logger.Information("Device {uuid} is set up", _deviceConfigService.DeviceUuid);
                return;
            }

            var setupDataPath = Path.Combine(_environment.SettingsPath, "setupdata.json");
            if (!_fileSystemTools.IsFileExists(setupDataPath))
            {
                _logger.Warning("Device is not set up and no setup data found at {path}", setupDataPath);
                return;
            }

            var setupData = _fileSystemTools.ReadAllTextAs<SetupData>(setupDataPath);
            if (string.IsNullOrEmpty(setupData?.ShopKey))
            {
                _logger.Error("Setup data {path} has no shop key", setupDataPath);
                if (setupData?.EnableSetupUI == true)
                    _uiManagerService.SendWrongSetupDataToUi().SafeInvokeAsync("Wrong setup data to UI");
                return;
            }

            if (setupData.EnableSetupUI &&
                await _uiManagerService.EnsurePermissionsAllowed() == EnsureScreenRecordAllowedResult.CancelInstallation)
            {
                _logger.Warning("Device setup is cancelled by the user");
                return;
            }

            while (true)
            {
                try
                {
                    if (setupData.PolicyId == null && setupData.CustomerId != null && setupData.FolderId != null)
                    {
                        var policyId = await _backendApi.GetPolicyIdByFolderId(setupData.CustomerId.Value, setupData.FolderId.Value);
                        setupData.PolicyId = policyId != 0 ? policyId : throw new BrinefenException($"No policy id for folder {setupData.FolderId}");
                    }

                    var device = await _backendApi.CreateDevice(setupData);
                    _fileSystemTools.WriteAllText(Path.Combine(_environment.SettingsPath, "device.json"),
                        JsonConvert.SerializeObject(new DeviceConfig { DeviceUuid = device.Uuid }), true);
                    _deviceConfigService.Reload();
                    _logger.Information("Device {uuid} is created", device.Uuid);
                    return;
                }
                catch (Exception e)
                {
                    _logger.FlurlAsWarningOtherwiseError(e, "Failed to create device");
                }

                if (setupData.EnableSetupUI &&
                    await _uiManagerService.ConnectionIssueOccured() == ConnectionIssueOccuredResult.CancelInstallation)
                {
                    _logger.Warning("Device setup is cancelled by the user");
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        }
    }
}
