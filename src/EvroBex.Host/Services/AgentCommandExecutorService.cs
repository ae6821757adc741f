using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.Tools;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services;

/// <summary>
///     Executes the commands the update server lists with the client metadata. The server lists them every cycle,
///     so each command (by its id) is executed once per host run.
/// </summary>
public class AgentCommandExecutorService : IAgentCommandExecutorService
{
    private readonly HashSet<string> _executedCommandIds = new();

    private readonly IApplicationHandlerService _applicationHandlerService;
    private readonly IEnvironment _environment;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly ILogger _logger;
    private readonly IProcessTools _processTools;
    private readonly IStateConfigService _stateConfigService;

    public AgentCommandExecutorService(ILogger logger, IEnvironment environment, IFileSystemTools fileSystemTools,
        IProcessTools processTools, IStateConfigService stateConfigService, IApplicationHandlerService applicationHandlerService)
    {
        _logger = logger;
        _environment = environment;
        _fileSystemTools = fileSystemTools;
        _processTools = processTools;
        _stateConfigService = stateConfigService;
        _applicationHandlerService = applicationHandlerService;
    }

    public async Task ExecuteCommands(IEnumerable<AgentCommand>? commands)
    {
        foreach (var command in commands ?? Array.Empty<AgentCommand>())
        {
            lock (_executedCommandIds)
            {
                if (!_executedCommandIds.Add(command.Id ?? $"{command.Type}:{command.Parameters}:{command.CreatedAt:O}"))
                    continue;
            }

            try
            {
                _logger.Information("Executing command {@command}", command);
                await ExecuteCommand(command);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to execute command {@command}", command);
            }
        }
    }

    private async Task ExecuteCommand(AgentCommand command)
    {
        switch (command.Type)
        {
            case AgentCommandType.SendMetrics:
                var hostPath = Path.Combine(_environment.HostApplicationPath, "EvroBex.Host");
                var process = _processTools.CreateProcess($"\"{hostPath}\" --type {ApplicationsType.SendMetrics}", _environment.HostApplicationPath, useShellExecute: true);
                process.Start();
                _logger.Information("Started {path} for {type} with pid {pid}", hostPath, ApplicationsType.SendMetrics, process.Id);
                break;
            case AgentCommandType.Restart:
                var appNames = string.IsNullOrWhiteSpace(command.Parameters)
                    ? _applicationHandlerService.ApplicationsInfo.Select(p => p.Name).ToArray()
                    : command.Parameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var appName in appNames)
                    await _applicationHandlerService.RestartApp(appName);
                break;
            case AgentCommandType.ClearLogs:
                foreach (var file in _fileSystemTools.GetFilesFromDir(_environment.LogsPath))
                    ActionExtensions.SafeInvoke(() => _fileSystemTools.DeleteFile(Path.Combine(_environment.LogsPath, file)), "delete log file " + file);
                _logger.Information("Logs cleared in {path}", _environment.LogsPath);
                break;
            case AgentCommandType.SetIgnoredVersion:
                _stateConfigService.IgnoreVersionUpTo = Version.Parse(command.Parameters);
                _stateConfigService.Save();
                _logger.Information("IgnoreVersionUpTo set to {IgnoreVersionUpTo}", _stateConfigService.IgnoreVersionUpTo);
                break;
            default:
                _logger.Warning("Unsupported command {@command}", command);
                break;
        }
    }
}
