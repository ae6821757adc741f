/*
 * Fetches client metadata for this device from the update server, sending the device UUID and the
 * highest app version as query parameters. It returns null and logs the reason when the UUID is
 * blank or any exception occurs, so callers only need to check for null.
 */
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;
using Flurl;
using Flurl.Http;

namespace EvroBex.Host.Services;

public interface IUpdateServerApi
{
    Task<ClientMetadata?> GetClientMetadata();
}

public class UpdateServerApi(
    IDeviceConfig deviceConfig,
    ILogger logger,
    IApplicationHandlerService applicationHandlerService,
    IEndpointConfig endpointConfig)
    : IUpdateServerApi
{
    public async Task<ClientMetadata?> GetClientMetadata()
    {
        try
        {
            // Without a UUID the server is not contacted at all.
            if (string.IsNullOrWhiteSpace(deviceConfig.DeviceUuid))
            {
                logger.Warning("Can't get client metadata because device uuid is empty");
                return null;
            }

            // The version sent is MaxAppVersion from the handler service, not HostVersion.
            var hostVersion = applicationHandlerService.MaxAppVersion.ToString();
            var metadata = await (endpointConfig.UpdateServerUrl + "/api/v2/macos")
                .SetQueryParam("uuid", deviceConfig.DeviceUuid)
                .SetQueryParam("version", hostVersion)
                .GetJsonAsync<ClientMetadata>();

            // Only names and version strings are logged, not the full application entries.
            var stack = metadata.Applications.Select(p => new { p.Name, Version = p.Version.ToString() });
            logger.Information("Actual stack from server: {@stack}", stack);
            if (metadata.Commands.Length != 0)
                logger.Information("Received commands to execute: {@commands}", metadata.Commands);
            else
                logger.Information("No commands to execute");

            return metadata;
        }
        catch (Exception e)
        {
            logger.FlurlAsWarningOtherwiseError(e, "Can't get client metadata");
        }

        return null;
    }
}
