/*
 * Loads endpoints.json from the settings directory and exposes its environment name and service
 * URLs as read-write properties. When the settings copy is missing or unusable, CreateConfig seeds
 * it by copying the endpoints.json that sits beside the running assembly, then loads it. Setters
 * change only the in-memory Payload; Save on the base class writes them out.
 */
using System.Reflection;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Config;

public class EndpointConfigService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools
    )
    : ConfigServiceBase<EndpointConfig>(ConfigFileName, logger, environment, fileSystemTools),
        IEndpointConfigService
{
    private const string ConfigFileName = "endpoints.json";

    /// <summary>
    /// Only Environment and LogDumperUrl read through a null-conditional and return null when
    /// nothing was loaded; the remaining getters need Payload to be loaded.
    /// </summary>
    public string Environment { get => Payload?.Environment; set => Payload.Environment = value; }

    public string LogDumperUrl
    {
        get => Payload?.LogDumperUrl;
        set => Payload.LogDumperUrl = value;
    }

    public string UpdateServerUrl
    {
        get => Payload.UpdateServerUrl;
        set => Payload.UpdateServerUrl = value;
    }

    public string ApiUrl
    {
        get => Payload.ApiUrl;
        set => Payload.ApiUrl = value;
    }

    public string DirectApiUrl
    {
        get => Payload.DirectApiUrl;
        set => Payload.DirectApiUrl = value;
    }

    public string FreebirdUrl
    {
        get => Payload.FreebirdUrl;
        set => Payload.FreebirdUrl = value;
    }

    public string ChatUrl
    {
        get => Payload.ChatUrl;
        set => Payload.ChatUrl = value;
    }

    public string FilePusherUrl
    {
        get => Payload.FilePusherUrl;
        set => Payload.FilePusherUrl = value;
    }

    protected override void CreateConfig()
    {
        // GetDirectoryName can yield null for the assembly location, in which case
        // AppContext.BaseDirectory is used.
        var appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        var sourcePath = Path.Combine(appFolder, ConfigFileName);
        if (!fileSystemTools.IsFileExists(sourcePath))
        {
            logger.Warning("{loggerPrefix}Can't find endpoints.json at {path}", loggerPrefix, sourcePath);

            // Without the shipped file nothing is created and Payload stays null.
            return;
        }

        fileSystemTools.CopyFile(sourcePath, path, false);
        logger.Information(
            "{loggerPrefix} endpoints.json file copied from {sourcePath} to {destinationPath}",
            loggerPrefix,
            sourcePath,
            path);
        // ReloadConfig fills Payload from the copied file and raises Updated, where the base
        // CreateConfig would instead build and save a default object.
        ReloadConfig();
    }
}
