/*
 * Forwards each parsed CLI verb to another process over a named pipe and prints the outcome.
 * Handle switches on the concrete options type and calls one private method per verb. Each of
 * those methods opens a new pipe client through the injected factory, copies the option values
 * into a message contract, sends it tagged with a CliMessageTypes value and awaits a typed
 * CliResult reply. Replies go through one of two LogResult overloads: results without a payload
 * print only a status line, and results with a payload also print that payload as JSON. When the
 * pipe cannot be initialised, a failed result is reported locally and nothing is sent.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;
using EvroBex.CLI.Options;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Messages.Cli;
using Brinefen.Agent.IPC.NamedPipe;

namespace EvroBex.CLI.Services;

public class SvcConnectionService : ISvcConnectionService
{
    private readonly IConsoleService _consoleService;
    private readonly ILogger _logger;
    /// <summary>
    /// Delegate that takes a pipe name and returns a client; every call to TryGetNamedPipeClient
    /// creates a fresh client through it, so no client instance is kept between verbs.
    /// </summary>
    private readonly INamedPipeClient<CliMessageTypes>.Factory _namedPipeClientFactory;

    public SvcConnectionService(ILogger logger, INamedPipeClient<CliMessageTypes>.Factory namedPipeClientFactory, IConsoleService consoleService)
    {
        _logger = logger;
        _namedPipeClientFactory = namedPipeClientFactory;
        _consoleService = consoleService;
    }

    /// <summary>
    /// Dispatches on the runtime type of the options. An options type with no matching case falls
    /// through the switch, so nothing is sent and nothing is printed. PermissionsOptions goes
    /// through Permissions, which picks one of two message types.
    /// </summary>
    public async Task Handle(OptionsBase options)
    {
        switch (options)
        {
            case CreateRmmAlertOptions createRmmAlertOptions:
                await CreateRmmAlert(createRmmAlertOptions);
                break;
            case CloseRmmAlertOptions closeRmmAlertOptions:
                await CloseRmmAlert(closeRmmAlertOptions);
                break;
            case DisplayAlertOptions displayAlertOptions:
                await DisplayAlert(displayAlertOptions);
                break;
            case LogActivityOptions logActivityOptions:
                await LogActivity(logActivityOptions);
                break;
            case GetScreenCaptureOptions getScreenCaptureOptions:
                await GetScreenCapture(getScreenCaptureOptions);
                break;
            case SendEmailOptions sendEmailOptions:
                await SendEmail(sendEmailOptions);
                break;
            case UploadFileOptions uploadFileOptions:
                await UploadFile(uploadFileOptions);
                break;
            case SetAssetFieldOptions setAssetFieldOptions:
                await SetAssetField(setAssetFieldOptions);
                break;
            case CreateBrinefenTicketOptions createBrinefenTicketOptions:
                await CreateBrinefenTicket(createBrinefenTicketOptions);
                break;
            case CreateBrinefenTicketCommentOptions createBrinefenTicketCommentOptions:
                await CreateBrinefenTicketComment(createBrinefenTicketCommentOptions);
                break;
            case CreateBrinefenTicketTimerEntryOptions createBrinefenTicketTimerEntryOptions:
                await CreateBrinefenTicketTimerEntry(createBrinefenTicketTimerEntryOptions);
                break;
            case UpdateBrinefenTicketOptions updateBrinefenTicketOptions:
                await UpdateBrinefenTicket(updateBrinefenTicketOptions);
                break;
            case BroadcastMessageOptions broadcastMessageOptions:
                await BroadcastMessage(broadcastMessageOptions);
                break;
            case PermissionsOptions permissionsOptions:
                await Permissions(permissionsOptions);
                break;
        }
    }

    private async Task BroadcastMessage(BroadcastMessageOptions options)
    {
        // A failed initialisation is reported under the same verb label as a real reply, so the
        // printed status line looks the same in both cases, "(broadcast-message): failure".
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("broadcast-message", new CliResult(false));
            return;
        }

        var message = new BroadcastMessage
        {
            Title = options.Title,
            Message = options.Message,
            LogActivity = options.LogActivity
        };
        // Success or failure comes only from the CliResult returned over the pipe; this method
        // does not inspect it beyond passing it to LogResult.
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.BroadcastMessage, message);
        LogResult("broadcast-message", result);
    }

    /// <summary>
    /// Sends CheckPermissions with a null body and expects a Permissions payload. The local failure
    /// result is also built as CliResult&lt;Permissions&gt; with a null payload, so the generic
    /// LogResult overload runs on both paths.
    /// </summary>
    private async Task CheckCurrentPermissions(PermissionsOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("permissions", new CliResult<Permissions>(false, null));
            return;
        }

        var result = await client.SendMessageAndWaitResponse<CliResult<Permissions>>(CliMessageTypes.CheckPermissions, null);
        LogResult("permissions", result);
    }

    /// <summary>
    /// Category and the ticket-close flag are passed through unchanged; this method does no alert
    /// lookup of its own.
    /// </summary>
    private async Task CloseRmmAlert(CloseRmmAlertOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("close-rmm-alert", new CliResult(false));
            return;
        }

        var message = new CloseRmmAlert
        {
            Category = options.Category,
            CloseAlertTicket = options.CloseAlertTicket
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.CloseRmmAlert, message);
        LogResult("close-rmm-alert", result);
    }

    /// <summary>
    /// The label "rmm-alert" matches the verb name used on the command line, not the message type
    /// name CreateRmmAlert.
    /// </summary>
    private async Task CreateRmmAlert(CreateRmmAlertOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("rmm-alert", new CliResult(false));
            return;
        }

        var message = new CreateRmmAlert
        {
            Category = options.Category,
            Body = options.Body
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.CreateRmmAlert, message);
        LogResult("rmm-alert", result);
    }

    /// <summary>
    /// The reply is expected to carry the created Ticket, so on success the ticket is printed as
    /// JSON before the status line.
    /// </summary>
    private async Task CreateBrinefenTicket(CreateBrinefenTicketOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("create-brinefen-ticket", new CliResult<Ticket>(false, null));
            return;
        }

        var message = new CreateBrinefenTicket
        {
            Subject = options.Subject,
            IssueType = options.IssueType,
            Status = options.Status
        };
        var result = await client.SendMessageAndWaitResponse<CliResult<Ticket>>(CliMessageTypes.CreateBrinefenTicket, message);
        LogResult("create-brinefen-ticket", result);
    }

    /// <summary>
    /// Hidden and DoNotEmail are copied as given; the reply has no payload, so only a status line
    /// is printed.
    /// </summary>
    private async Task CreateBrinefenTicketComment(CreateBrinefenTicketCommentOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("create-brinefen-ticket-comment", new CliResult(false));
            return;
        }

        var message = new CreateBrinefenTicketComment
        {
            TicketIdOrNumber = options.TicketIdOrNumber,
            Subject = options.Subject,
            Body = options.Body,
            Hidden = options.Hidden,
            DoNotEmail = options.DoNotEmail
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.CreateBrinefenTicketComment, message);
        LogResult("create-brinefen-ticket-comment", result);
    }

    /// <summary>
    /// StartTime, DurationMinutes and ChargeTime are copied unchanged and not checked here before
    /// sending.
    /// </summary>
    private async Task CreateBrinefenTicketTimerEntry(CreateBrinefenTicketTimerEntryOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("create-brinefen-ticket-timer-entry", new CliResult(false));
            return;
        }

        var message = new CreateBrinefenTicketTimerEntry
        {
            TicketIdOrNumber = options.TicketIdOrNumber,
            StartTime = options.StartTime,
            DurationMinutes = options.DurationMinutes,
            Notes = options.Notes,
            UserIdOrEmail = options.UserIdOrEmail,
            ChargeTime = options.ChargeTime
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.CreateBrinefenTicketTimerEntry, message);
        LogResult("create-brinefen-ticket-timer-entry", result);
    }

    private async Task DisplayAlert(DisplayAlertOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("display-alert", new CliResult(false));
            return;
        }

        var message = new DisplayAlert
        {
            Message = options.Message
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.DisplayAlert, message);
        LogResult("display-alert", result);
    }

    /// <summary>
    /// The out parameter is always assigned, even when Initialize returns false, but every caller
    /// returns early on false and never uses the client in that case.
    /// </summary>
    private bool TryGetNamedPipeClient(out INamedPipeClient<CliMessageTypes> pipeClient)
    {
        // The pipe name is fixed, so every verb talks to the same endpoint.
        pipeClient = _namedPipeClientFactory("com.brinefen.cli");
        return pipeClient.Initialize();
    }

    private async Task GetScreenCapture(GetScreenCaptureOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("get-screen-capture", new CliResult(false));
            return;
        }

        var message = new GetScreenCapture
        {
            FileName = options.FileName
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.GetScreenCapture, message);
        LogResult("get-screen-capture", result);
    }

    private async Task LogActivity(LogActivityOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("log-activity", new CliResult(false));
            return;
        }

        var message = new LogActivity
        {
            Message = options.Message,
            EventName = options.EventName
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.LogActivity, message);
        LogResult("log-activity", result);
    }

    /// <summary>
    /// Logs the status through Serilog and writes it with Console.WriteLine. For example, verb
    /// "upload-file" with Success false prints "(upload-file): failure".
    /// </summary>
    private void LogResult(string verb, CliResult result)
    {
        var status = result.Success ? "success" : "failure";
        _logger.Information("({verb}): {result}", verb, status);
        Console.WriteLine("(" + verb + "): " + status);
    }

    private void LogResult<T>(string verb, CliResult<T> result)
    {
        var status = result.Success ? "success" : "failure";
        _logger.Information("({verb}): {result}, payload - {@payload}", verb, status, result.Payload);
        if (result.Success)
        {
            // Uses the source-generated SourceGenerationContext with typeof(T), so T must have
            // metadata registered in that context for serialization to work.
            var json = JsonSerializer.Serialize(result.Payload, typeof(T), SourceGenerationContext.Default);
            _consoleService.WriteLine(json);
        }

        _consoleService.WriteLine("(" + verb + "): " + status);
    }

    /// <summary>
    /// ShowDialog chooses between the dialog request and the permissions check. Both report under
    /// the label "permissions", but only the check path prints a payload.
    /// </summary>
    private async Task Permissions(PermissionsOptions options)
    {
        if (options.ShowDialog)
        {
            await ShowPermissionsDialog(options);
            return;
        }

        await CheckCurrentPermissions(options);
    }

    /// <summary>
    /// To, Subject and Body are copied unchanged; no address validation is done in this method.
    /// </summary>
    private async Task SendEmail(SendEmailOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("send-email", new CliResult(false));
            return;
        }

        var message = new SendEmail
        {
            To = options.To,
            Subject = options.Subject,
            Body = options.Body
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.SendEmail, message);
        LogResult("send-email", result);
    }

    /// <summary>
    /// Sends one name/value pair per call; to set several fields, call the verb again.
    /// </summary>
    private async Task SetAssetField(SetAssetFieldOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("set-asset-field", new CliResult(false));
            return;
        }

        var message = new SetAssetField
        {
            Name = options.Name,
            Value = options.Value
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.SetAssetField, message);
        LogResult("set-asset-field", result);
    }

    /// <summary>
    /// Sends ShowPermissionsDialog with a null body; the reply carries no payload, so only the
    /// status line is printed.
    /// </summary>
    private async Task ShowPermissionsDialog(PermissionsOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("permissions", new CliResult(false));
            return;
        }

        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.ShowPermissionsDialog, null);
        LogResult("permissions", result);
    }

    /// <summary>
    /// Status and the custom field pair are sent together in one message, whichever of them were
    /// supplied.
    /// </summary>
    private async Task UpdateBrinefenTicket(UpdateBrinefenTicketOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("update-brinefen-ticket", new CliResult(false));
            return;
        }

        var message = new UpdateBrinefenTicket
        {
            TicketIdOrNumber = options.TicketIdOrNumber,
            Status = options.Status,
            CustomFieldName = options.CustomFieldName,
            CustomFieldValue = options.CustomFieldValue
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.UpdateBrinefenTicket, message);
        LogResult("update-brinefen-ticket", result);
    }

    /// <summary>
    /// Only the path string is sent; the file is neither opened nor checked for existence here.
    /// </summary>
    private async Task UploadFile(UploadFileOptions options)
    {
        if (!TryGetNamedPipeClient(out var client))
        {
            LogResult("upload-file", new CliResult(false));
            return;
        }

        var message = new UploadFile
        {
            FilePath = options.FilePath
        };
        var result = await client.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.UploadFile, message);
        LogResult("upload-file", result);
    }
}
