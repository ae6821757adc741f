using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services;

/// <summary>
///     Sends the system information and the installed applications of the device (PUT device_api/device)
/// </summary>
public class SendingSystemInformationService : ISendingSystemInformationService
{
    private readonly IBackendApi backendApi;
    private readonly IDeviceConfig deviceConfig;
    private readonly IInstalledApplicationsService installedApplicationsService;
    private readonly ILogger logger;
    private readonly ISystemInformationService systemInformationService;

    public SendingSystemInformationService(ILogger logger, IBackendApi backendApi, IDeviceConfig deviceConfig,
        ISystemInformationService systemInformationService, IInstalledApplicationsService installedApplicationsService)
    {
        this.logger = logger;
        this.backendApi = backendApi;
        this.deviceConfig = deviceConfig;
        this.systemInformationService = systemInformationService;
        this.installedApplicationsService = installedApplicationsService;
    }

    public async Task SendSystemInformation()
    {
        var request = new SystemInformationRequest
        {
            Uuid = deviceConfig.DeviceUuid,
            Information = await systemInformationService.GetSystemInformation(),
            InstalledApplications = (await installedApplicationsService.GetInstalledApplications())?.ToArray()
        };

        await backendApi.SendSystemInformation(request);
        logger.Information("System information sent");
    }
}
