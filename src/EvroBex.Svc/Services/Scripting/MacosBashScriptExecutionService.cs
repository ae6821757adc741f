using EvroBex.Contracts.Models;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Infrastructure;
using Serilog;

namespace EvroBex.Svc.Services.Scripting;

public class ScriptExecutionArgs
{
    public string Path { get; set; }
    public string AsUser { get; set; }
    public TimeSpan? MaxDuration { get; set; }
    public string Title { get; set; }
}

[ConsumerRegistration("MacosBashScriptExecution")]
public class MacosBashScriptExecutionService
    : IScriptExecutionService, IResultConsumer<ScriptExecutionArgs, ScriptExecutionResult>
{
    private readonly ILogger logger;
    private readonly IProcessTools processTools;
    private readonly TimeSpan defaultMaxDuration = TimeSpan.FromSeconds(30);

    public MacosBashScriptExecutionService(
        ILogger logger,
        IProcessTools processTools)
    {
        this.logger = logger;
        this.processTools = processTools;
    }

    public async Task<ScriptExecutionResult> Consume(ScriptExecutionArgs message)
    {
        return await Execute(message.Path, message.AsUser, message.MaxDuration, message.Title);
    }

    public async Task<ScriptExecutionResult> Execute(string path, string asUser, TimeSpan? maxDuration, string title)
    {
        logger.Information("Begin macOS bash script {scriptTitle} execution", title);

        string runAsUser = null;
        if (asUser == "logged_in_user")
            runAsUser = processTools.GetCurrentUser();

        await SetScriptFileExecutable(path, runAsUser);

        return await RunScript(path, runAsUser, maxDuration ?? defaultMaxDuration, title);
    }

    private async Task<ScriptExecutionResult> RunScript(string path, string runAsUser, TimeSpan maxDuration, string title)
    {
        try
        {
            var (_, stdout, stderr, procInfo) =
                await processTools.CreateProcessAndGetResultAndOutputAsync($"\"{path}\"", null, (int)maxDuration.TotalMilliseconds, runAsUser);

            ScriptExecutionResult result = new()
            {
                ExitCode = procInfo.ExitCode,
                Duration = procInfo.Duration,
                Output = stdout + (string.IsNullOrWhiteSpace(stderr)
                                       ? ""
                                       : $"\n{stderr}"),
            };

            logger.Information("Script {scriptTitle} execution completed. {@result}", title, result);

            return result;
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to execute macos bash script {scriptTitle}", title);
            return new()
            {
                ExitCode = -1
            };
        }
    }

    private async Task SetScriptFileExecutable(string path, string runAsUser)
    {
        if (!string.IsNullOrWhiteSpace(runAsUser))
        {
            await processTools.CreateProcessAndGetOutputAsync($"chown \"{runAsUser}\": \"{path}\"");
        }

        await processTools.ChmodToPathAsync(path, "500");
        logger.Information("Script file {path} made executable", path);
    }
}
