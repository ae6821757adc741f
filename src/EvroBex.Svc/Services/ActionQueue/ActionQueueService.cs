using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Contracts.Models.ActionQueue;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Chat;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Svc.Services.Scripting;

namespace EvroBex.Svc.Services.ActionQueue;

public class ActionQueueService : IActionQueueService
{
    private const string BashScriptConsumer = "MacosBashScriptExecution";

    private readonly IBackendApi _backendApi;
    private readonly IChatChannel _chatChannel;
    private readonly IConsumerResolver _consumerResolver;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly ILogger _logger;
    private readonly Lazy<ISchedulerService> _schedulerService;
    private readonly IUiManagerServiceBase _uiManagerService;

    // the scheduler polls the queue, so it comes lazily
    public ActionQueueService(ILogger logger, IBackendApi backendApi, IConsumerResolver consumerResolver, Lazy<ISchedulerService> schedulerService,
        IChatChannel chatChannel, IUiManagerServiceBase uiManagerService, IFileSystemTools fileSystemTools)
    {
        _logger = logger;
        _backendApi = backendApi;
        _consumerResolver = consumerResolver;
        _schedulerService = schedulerService;
        _chatChannel = chatChannel;
        _uiManagerService = uiManagerService;
        _fileSystemTools = fileSystemTools;
    }

    public async Task CheckActionQueue()
    {
        long? completedActionId = null;
        object result = null;
        while (true)
        {
            var request = await _backendApi.GetActionQueueRequest(completedActionId, result);
            if (request == null)
            {
                return;
            }

            _logger.Information("Running action {name} {id}", request.Name, request.Id);
            result = await new Func<Task<object>>(() => Run(request)).SafeInvokeAsync($"action {request.Name}");
            completedActionId = request.Id;
        }
    }

    private async Task<object> Run(ActionQueueRequest request)
    {
        if (request.Name == ActionRequestName.Sync)
        {
            await _schedulerService.Value.ForceFullSync();
            return null;
        }

        if (request.Name == ActionRequestName.RunScript)
        {
            return await RunScript(request.ParametersAs<ScriptSettings>());
        }

        if (request.Name == ActionRequestName.LiveChat)
        {
            // the chat connects until it succeeds; the queue does not wait for it
            new Func<Task>(async () =>
            {
                await _chatChannel.Initialize();
                await _uiManagerService.NewChatMessageNotification();
            }).SafeInvokeAsync("live chat");
            return null;
        }

        _logger.Warning("Unknown action {name} {id}", request.Name, request.Id);
        return null;
    }

    private async Task<ScriptExecutionResult> RunScript(ScriptSettings settings)
    {
        var consumer = _consumerResolver.ResolveResultConsumer<ScriptExecutionArgs, ScriptExecutionResult>(BashScriptConsumer);
        var path = Path.Combine(Path.GetTempPath(), $"brinefen-script-{settings.Id}-{Guid.NewGuid():N}.sh");
        try
        {
            _fileSystemTools.WriteAllText(path, settings.Body);
            var result = await consumer.Consume(new ScriptExecutionArgs
            {
                Path = path,
                AsUser = settings.RunAs,
                MaxDuration = settings.MaxRunMinutes > 0 ? TimeSpan.FromMinutes(settings.MaxRunMinutes) : null,
                Title = settings.Name
            });
            await _backendApi.UploadScriptResult(result);
            return result;
        }
        finally
        {
            _fileSystemTools.DeleteFile(path);
        }
    }
}
