/*
 * Reads device.json from the settings directory and exposes its device id. It never creates the
 * file, and Reload gives callers a public way to re-read it.
 */
using System.Reflection;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Config;

public class DeviceConfigService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools
    )
    : ConfigServiceBase<DeviceConfig>("device.json", logger, environment, fileSystemTools),
        IDeviceConfigService
{
    public string DeviceUuid => Payload?.DeviceUuid;

    /// <summary>
    /// Only warns, so with no file Payload stays null and DeviceUuid returns null.
    /// </summary>
    protected override void CreateConfig()
    {
        logger.Warning("Device config file is not found");
    }

    public void Reload()
    {
        ReloadConfig();
    }
}
