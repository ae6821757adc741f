/*
 * Keeps state.json and exposes three of its values as pass-through properties on Payload. Setters
 * change memory only, so persisting them needs Save; a missing file is replaced by a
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

public class StateConfigService(
        ILogger logger,
        IEnvironment environment,
        IFileSystemTools fileSystemTools
    )
    : ConfigServiceBase<StateConfig>("state.json", logger, environment, fileSystemTools), IStateConfigService
{
    public string LastUser
    {
        get => Payload.LastUser;
        set => Payload.LastUser = value;
    }

    public Version IgnoreVersionUpTo
    {
        get => Payload.IgnoreVersionUpTo;
        set => Payload.IgnoreVersionUpTo = value;
    }

    public SplashtopState SplashtopState
    {
        get => Payload.SplashtopState;
        set => Payload.SplashtopState = value;
    }
}
