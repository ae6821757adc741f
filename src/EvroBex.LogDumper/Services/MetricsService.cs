using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.LogDumper.Services;

/// <summary>
/// Sends the device's figures (OS version, CPU and memory usage, installed application versions)
/// to the device API metric route, one key each.
/// </summary>
public class MetricsService : IMetricsService
{
    public MetricsService(
        ILogger logger,
        IDeviceConfig deviceConfig,
        IEndpointConfig endpointConfig,
        IMacosNativeLib macosNativeLib,
        ISettingsPathEnvironment environment,
        IFileSystemTools fileSystemTools)
    {
        this.logger = logger;
        this.deviceConfig = deviceConfig;
        this.endpointConfig = endpointConfig;
        this.macosNativeLib = macosNativeLib;
        this.environment = environment;
        this.fileSystemTools = fileSystemTools;
    }

    public async Task SendMetrics()
    {
        var cpuUsage = macosNativeLib.GetCpuUsage();
        var memoryUsage = macosNativeLib.GetMemoryUsage();
        var versionsPath = Path.Combine(environment.SettingsPath, "versions.json");

        var metrics = new Dictionary<string, object>
        {
            ["Jalmetec_Os_Version"] = new { Version = macosNativeLib.GetOsVersion().ToString() },
            ["Jalmetec_Cpu_Usage"] = new { cpuUsage.TotalTicks, cpuUsage.InUseTicks, cpuUsage.IdleTicks },
            ["Jalmetec_Memory_Usage"] = new { memoryUsage.TotalMemory, memoryUsage.FreeMemory },
            ["Jalmetec_Client_Versions"] = fileSystemTools.IsFileExists(versionsPath)
                ? fileSystemTools.ReadAllTextAs<Dictionary<string, string>>(versionsPath)
                : new Dictionary<string, string>()
        };

        foreach (var (key, value) in metrics)
        {
            try
            {
                var sendingObject = new
                {
                    device_uuid = deviceConfig.DeviceUuid,
                    key,
                    value = JsonConvert.SerializeObject(value)
                };

                await endpointConfig.ApiUrl.AppendPathSegment("/device_api/metric", false).PostJsonAsync(sendingObject);

                logger.Information("Metric {@sendingObject} successfully sent", sendingObject);
            }
            catch (Exception e)
            {
                logger.FlurlAsWarningOtherwiseError(e, "Error on sending metric {key}", key);
            }
        }
    }

    private readonly IDeviceConfig deviceConfig;
    private readonly IEndpointConfig endpointConfig;
    private readonly ISettingsPathEnvironment environment;
    private readonly IFileSystemTools fileSystemTools;
    private readonly ILogger logger;
    private readonly IMacosNativeLib macosNativeLib;
}
