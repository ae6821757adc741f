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
