using System.Collections.Generic;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Config;
using EvroBex.Core.Tools;

namespace EvroBex.LogDumper.Models;

public class LogDumperConfigService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools
    )
    : ConfigServiceBase<LogDumperConfig>(ConfigFileName, logger, environment, fileSystemTools),
        ILogDumperConfigService
{
    private const string ConfigFileName = "logdumper.json";

    public int ChunkSizeForLogDump
    {
        get => Payload.ChunkSizeForLogDump;
        set => Payload.ChunkSizeForLogDump = value;
    }

    public Dictionary<string, long> Offsets => Payload.Offsets;
}
