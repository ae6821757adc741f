/*
 * Holds servicingstack.json and exposes its file path, update delay in seconds and application
 * version list as pass-through properties on Payload. With no usable file, the base class writes a
 * default-constructed config.
 */
using System.Reflection;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Config;

public class ServicingStackConfigService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools
    )
    : ConfigServiceBase<ServicingStackConfig>(ConfigFileName, logger, environment, fileSystemTools),
        IServicingStackConfigService
{
    private const string ConfigFileName = "servicingstack.json";


    /// <summary>
    /// Returns the full settings file path computed by the base class.
    /// </summary>
    public string Path => path;
    public int UpdateDelaySeconds
    {
        get => Payload.UpdateDelaySeconds;
        set => Payload.UpdateDelaySeconds = value;
    }

    public List<PublicApplicationVersionInfo> Applications
    {
        get => Payload.Applications;
        set => Payload.Applications = value;
    }
}
