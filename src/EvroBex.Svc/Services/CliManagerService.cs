/*
 * Receives requests from a command-line client over a named pipe and carries each one out against
 * the backend API, the desktop UI service, the file pusher or the macOS permission checks. The
 * constructor creates and starts the pipe server, and its MessageReceived event feeds
 * PipeServerOnMessageReceived, which switches on the message type and awaits one handler. Every
 * handler converts the message with To<T>() and makes one or two calls. It then wraps the outcome
 * in a CliResult and sends it back with the request's own type and MessageId. A failure before
 * that reply is logged, and that request gets no answer.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Messages.Cli;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services;

public class CliManagerService
{
    private readonly IBackendApi _backendApi;
    private readonly IFilePusher _filePusher;
    private readonly IMacosPermissionsService _macosPermissionsService;
    private readonly ILogger _logger;
    /// <summary>
    /// The service has a single pipe server, and every reply goes out through it.
    /// </summary>
    private readonly NamedPipeServer<CliMessageTypes> _pipeServer;
    private readonly IUiManagerServiceBase _uiManagerService;

    public CliManagerService(
        ILogger logger,
        IBackendApi backendApi,
        IUiManagerServiceBase uiManagerService,
        IFilePusher filePusher,
        IMacosPermissionsService macosPermissionsService,
        NamedPipeServer<CliMessageTypes>.Factory pipeServerFactory)
    {
        _logger = logger;
        _backendApi = backendApi;
        _uiManagerService = uiManagerService;
        _filePusher = filePusher;
        _macosPermissionsService = macosPermissionsService;
        // The factory gets a fixed pipe name, which a client needs in order to connect.
        _pipeServer = pipeServerFactory("com.brinefen.cli");
        _pipeServer.MessageReceived += PipeServerOnMessageReceived;
        // After each disconnect, Initialize runs again on the same server object, so this instance
        // is reused for the next client rather than replaced.
        _pipeServer.Disconnected += (_, _) => { _pipeServer.Initialize(); };
        _pipeServer.Initialize();
    }

    /// <summary>
    /// Shows the title and text as a popup. When LogActivity is set and the popup succeeded, the
    /// reply reports the activity-log post instead. Example: popup true and log false gives
    /// CliResult(false), and popup false skips the log call and replies false.
    /// </summary>
    private async Task BroadcastMessage(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<BroadcastMessage>();
        var popup = new PopupUiMessage
        {
            Message = message.Message,
            Title = message.Title
        };
        var success = await _uiManagerService.ShowPopupUiMessage(popup);
        if (success && message.LogActivity)
        {
            success = await _backendApi.PostActivityLog("broadcast_message", "sent", "A broadcast message was sent.");
        }

        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.BroadcastMessage, result, messageBase.MessageId);
    }

    private async Task CloseRmmAlert(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.CloseRmmAlert>();
        var success = await _backendApi.CloseRmmAlert(message.Category, message.CloseAlertTicket);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CloseRmmAlert, result, messageBase.MessageId);
    }

    private async Task CreateRmmAlert(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.CreateRmmAlert>();
        // Creating an alert goes through SendRmmAlert with category and body, and the reply
        // repeats the CreateRmmAlert type.
        var success = await _backendApi.SendRmmAlert(message.Category, message.Body);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CreateRmmAlert, result, messageBase.MessageId);
    }

    private async Task CreateBrinefenTicket(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.CreateBrinefenTicket>();
        // Only subject, issue type and status are taken from the message, and the remaining
        // positional arguments are null.
        var ticket = await _backendApi.CreateNewTicket(message.Subject, null, message.IssueType, null, null, null, message.Status);
        // Success is derived from whether a ticket came back, and the ticket itself travels in the
        // generic result so the client can read it.
        var result = new CliResult<Ticket>(ticket != null, ticket);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CreateBrinefenTicket, result, messageBase.MessageId);
    }

    private async Task CreateBrinefenTicketComment(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.CreateBrinefenTicketComment>();
        var success = await _backendApi.AddCommentToTicket(
            message.TicketIdOrNumber,
            message.Subject,
            message.Body,
            message.Hidden,
            message.DoNotEmail);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CreateBrinefenTicketComment, result, messageBase.MessageId);
    }

    private async Task CreateBrinefenTicketTimerEntry(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.CreateBrinefenTicketTimerEntry>();
        var success = await _backendApi.AddTimerEntryToTicket(
            message.TicketIdOrNumber,
            message.StartTime,
            message.DurationMinutes,
            message.Notes,
            message.UserIdOrEmail,
            message.ChargeTime);

        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CreateBrinefenTicketTimerEntry, result, messageBase.MessageId);
    }

    /// <summary>
    /// Unlike BroadcastMessage, the popup title is fixed and no activity is logged.
    /// </summary>
    private async Task DisplayMessage(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.DisplayAlert>();
        var success = await _uiManagerService.ShowPopupUiMessage(new PopupUiMessage
        {
            Message = message.Message,
            Title = "Message"
        });

        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.DisplayAlert, result, messageBase.MessageId);
    }

    private async Task GetScreenCapture(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.GetScreenCapture>();
        // The screenshot is written to the path the client named, and only the boolean outcome is
        // returned, not the image.
        var success = await _uiManagerService.SaveScreenshotToFile(message.FileName);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.GetScreenCapture, result, messageBase.MessageId);
    }

    private async Task LogActivity(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.LogActivity>();
        // The event category is fixed, so client scripts control only the event name and message
        // text.
        var success = await _backendApi.PostActivityLog("custom_script_activity", message.EventName, message.Message);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.LogActivity, result, messageBase.MessageId);
    }

    /// <summary>
    /// This handler is async void because it is an event handler and nothing awaits it, so this
    /// try/catch is where its exceptions are handled. Each pipe message maps to exactly one handler
    /// by its type.
    /// </summary>
    private async void PipeServerOnMessageReceived(object sender, MessageBase<CliMessageTypes> message)
    {
        try
        {
            switch (message.Type)
            {
                case CliMessageTypes.CreateRmmAlert:
                    await CreateRmmAlert(message);
                    break;
                case CliMessageTypes.CloseRmmAlert:
                    await CloseRmmAlert(message);
                    break;
                case CliMessageTypes.DisplayAlert:
                    await DisplayMessage(message);
                    break;
                case CliMessageTypes.LogActivity:
                    await LogActivity(message);
                    break;
                case CliMessageTypes.GetScreenCapture:
                    await GetScreenCapture(message);
                    break;
                case CliMessageTypes.SendEmail:
                    await SendEmail(message);
                    break;
                case CliMessageTypes.UploadFile:
                    await UploadFile(message);
                    break;
                case CliMessageTypes.SetAssetField:
                    await SetAssetField(message);
                    break;
                case CliMessageTypes.CreateBrinefenTicket:
                    await CreateBrinefenTicket(message);
                    break;
                case CliMessageTypes.CreateBrinefenTicketComment:
                    await CreateBrinefenTicketComment(message);
                    break;
                case CliMessageTypes.CreateBrinefenTicketTimerEntry:
                    await CreateBrinefenTicketTimerEntry(message);
                    break;
                case CliMessageTypes.UpdateBrinefenTicket:
                    await UpdateBrinefenTicket(message);
                    break;
                case CliMessageTypes.BroadcastMessage:
                    await BroadcastMessage(message);
                    break;
                case CliMessageTypes.ShowPermissionsDialog:
                    await ShowPermissionsDialog(message);
                    break;
                case CliMessageTypes.CheckPermissions:
                    await CheckPermissions(message);
                    break;
                default:
                    // An unrecognised type throws into the catch below, so it is logged and the
                    // client gets no reply.
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception e)
        {
            // Logs the exception together with the whole message object, and the extension method
            // picks the level.
            _logger.FlurlAsWarningOtherwiseError(e, "Can't process a message {@message} from CLI", message);
        }
    }

    /// <summary>
    /// Both checks are awaited in turn, and the result is always marked successful. The client
    /// reads the actual grants from the Permissions payload.
    /// </summary>
    private async Task CheckPermissions(MessageBase<CliMessageTypes> messageBase)
    {
        var permissions = new Contracts.Desktop.Messages.Permissions
        {
            FullDiskAccess = await _macosPermissionsService.IsFullDiskAccessGranted(),
            ScreenRecord = await _macosPermissionsService.IsScreenRecordingGranted(),
        };

        var result = new CliResult<Contracts.Desktop.Messages.Permissions>(true, permissions);
        await _pipeServer.SendMessageSafe(CliMessageTypes.CheckPermissions, result, messageBase.MessageId);
    }

    private async Task ShowPermissionsDialog(MessageBase<CliMessageTypes> messageBase)
    {
        // The reply reports whether the UI service could show the dialog, not whether any
        // permission was then granted.
        var success = await _uiManagerService.ShowPermissionsDialog();
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.ShowPermissionsDialog, result, messageBase.MessageId);
    }

    private async Task SendEmail(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.SendEmail>();
        var success = await _backendApi.SendEmail(message.To, message.Subject, message.Body);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.SendEmail, result, messageBase.MessageId);
    }

    private async Task SetAssetField(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.SetAssetField>();
        var success = await _backendApi.SetAssetField(message.Name, message.Value);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.SetAssetField, result, messageBase.MessageId);
    }

    private async Task UpdateBrinefenTicket(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.UpdateBrinefenTicket>();
        var success = await _backendApi.UpdateBrinefenTicket(
            message.TicketIdOrNumber,
            message.Status,
            message.CustomFieldName,
            message.CustomFieldValue);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.UpdateBrinefenTicket, result, messageBase.MessageId);
    }

    private async Task UploadFile(MessageBase<CliMessageTypes> messageBase)
    {
        var message = messageBase.To<Contracts.Desktop.Messages.Cli.UploadFile>();
        // The file is pushed first, and a null response means the push gave nothing to register.
        var response = await _filePusher.Upload(message.FilePath);
        // The && short-circuits, so when the push returns null the backend is not called and the
        // reply is false. Otherwise the backend call's result decides success.
        var success = response != null && await _backendApi.UploadFile(response.Url, response.Filename);
        var result = new CliResult(success);
        await _pipeServer.SendMessageSafe(CliMessageTypes.UploadFile, result, messageBase.MessageId);
    }
}
