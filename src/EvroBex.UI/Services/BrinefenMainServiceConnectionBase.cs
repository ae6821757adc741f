using Avalonia.Threading;
using Brinefen.Agent.IPC.NamedPipe;
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Core.Services;
using EvroBex.UI.Core;
using EvroBex.UI.ViewModels;
using EvroBex.UI.Views;

namespace EvroBex.UI.Services;

/// <summary>
///     The pipe to the agent service (com.brinefen.{name}, the service's pipe for this user): connects and reconnects,
///     registers the UI process, asks for the configuration, hands the service's messages to the UI and answers its
///     requests under the request's id.
/// </summary>
public class BrinefenMainServiceConnectionBase
{
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5);

    private readonly string name;
    private readonly ILogger logger;
    private readonly IEnvironment environment;
    private readonly IScreenshotService screenshotService;
    private readonly IPopupUiNotificationService popupUiNotificationService;
    private readonly IChatNotificationService chatNotificationService;
    private readonly EnsurePermissionsAllowedViewModel.Factory ensurePermissionsAllowedViewModelFactory;
    private readonly ConnectionIssueOccuredViewModel connectionIssueOccuredViewModel;
    private readonly ChatViewModel chatViewModel;
    private readonly ApplicationState applicationState;
    private readonly IMacosPermissionsService.Factory macosPermissionsServiceFactory;
    private readonly INamedPipeClient<DesktopMessageTypes>.Factory namedPipeClientFactory;

    private INamedPipeClient<DesktopMessageTypes> pipe;
    private EnsurePermissionsAllowedViewModel ensurePermissionsAllowedViewModel;
    private Guid? wrongSetupDataMessageId;

    public BrinefenMainServiceConnectionBase(string name, ILogger logger, IEnvironment environment, IScreenshotService screenshotService,
        IPopupUiNotificationService popupUiNotificationService, IChatNotificationService chatNotificationService,
        EnsurePermissionsAllowedViewModel.Factory ensurePermissionsAllowedViewModelFactory, ConnectionIssueOccuredViewModel connectionIssueOccuredViewModel,
        ChatViewModel chatViewModel, ApplicationState applicationState, IMacosPermissionsService.Factory macosPermissionsServiceFactory,
        INamedPipeClient<DesktopMessageTypes>.Factory namedPipeClientFactory)
    {
        this.name = $"com.brinefen.{name}";
        this.logger = logger;
        this.environment = environment;
        this.screenshotService = screenshotService;
        this.popupUiNotificationService = popupUiNotificationService;
        this.chatNotificationService = chatNotificationService;
        this.ensurePermissionsAllowedViewModelFactory = ensurePermissionsAllowedViewModelFactory;
        this.connectionIssueOccuredViewModel = connectionIssueOccuredViewModel;
        this.chatViewModel = chatViewModel;
        this.applicationState = applicationState;
        this.macosPermissionsServiceFactory = macosPermissionsServiceFactory;
        this.namedPipeClientFactory = namedPipeClientFactory;
    }

    public bool IsConnected { get; private set; }

    public event EventHandler ConnectionStateChanged;
    public event EventHandler<ChatMessage> ChatMessageReceived;
    public event EventHandler<ChatTypingNotice> ChatTypingNotice;
    public event EventHandler<SystemStateResponse> SystemStateUpdated;

    /// <summary>
    ///     Connects in the background and connects again whenever the pipe is lost
    /// </summary>
    public void Start()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                if (!IsConnected)
                {
                    await Connect();
                }

                await Task.Delay(ReconnectInterval);
            }
        });
    }

    public Task ChatInitialize() => Connection.SendMessage(DesktopMessageTypes.ChatInitialize, new { });

    public Task GetChatArchive() => Connection.SendMessage(DesktopMessageTypes.ChatArchive, new { });

    public Task ChatClose() => Connection.SendMessage(DesktopMessageTypes.ChatClose, new { });

    public async Task<ChatMessage> ChatSendMessage(string message)
    {
        var response = await Connection.SendMessageAndWaitResponse<ChatSendMessageResponse>(DesktopMessageTypes.ChatSendMessage,
            new ChatSendMessageRequest { Message = message });
        return response?.Message;
    }

    public Task<SystemStateResponse> GetSystemState() =>
        Connection.SendMessageAndWaitResponse<SystemStateResponse>(DesktopMessageTypes.GetSystemState, new { });

    public Task RunAlertCheck(string alertName) =>
        Connection.SendMessageAndWaitResponse<RunAlertResponse>(DesktopMessageTypes.RunAlertCheck, new RunAlertRequest { AlertName = alertName });

    public Task Uninstall() => Connection.SendMessage(DesktopMessageTypes.Uninstall, new { });

    public Task<Ticket> CreateNewTicket(CreateNewTicketRequest request) =>
        Connection.SendMessageAndWaitResponse<Ticket>(DesktopMessageTypes.CreateNewTicketRequest, request, awaitTimeout: TimeSpan.FromMinutes(2));

    public Task<Contracts.Desktop.Messages.Permissions> CheckPermissions() =>
        Connection.SendMessageAndWaitResponse<Contracts.Desktop.Messages.Permissions>(DesktopMessageTypes.CheckPermissions, new { });

    public Task RequestFullDiskPermissions() => Connection.SendMessage(DesktopMessageTypes.RequestFullDiskPermissions, new { });

    public Task<SplashtopPermissions> GetSplashtopPermissions() =>
        Connection.SendMessageAndWaitResponse<SplashtopPermissions>(DesktopMessageTypes.GetSplashtopPermissions, new { });

    public Task SubmitWrongSetupData() =>
        Connection.SendMessage(DesktopMessageTypes.WrongSetupData, new WrongSetupDataResponse { Cancel = true }, wrongSetupDataMessageId);

    protected INamedPipeClient<DesktopMessageTypes> Connection =>
        IsConnected ? pipe : throw new InvalidOperationException($"Not connected to {name}");

    private async Task Connect()
    {
        var client = namedPipeClientFactory(name);
        client.MessageReceived += OnMessageReceived;
        client.Disconnected += OnDisconnected;
        if (!client.Initialize())
        {
            (client as IDisposable)?.Dispose();
            return;
        }

        try
        {
            pipe = client;
            var registration = await client.SendMessageAndWaitResponse<UiProcessRegistration>(DesktopMessageTypes.UiProcessRegistration,
                new UiProcessRegistration { Username = environment.Username });
            logger.Information("UI process {username} registered at {name}", registration.Username, name);

            SetConnected(true);
            await client.SendMessage(DesktopMessageTypes.RequestBrinefenConfiguration, new { });
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to register at {name}", name);
            (client as IDisposable)?.Dispose();
            SetConnected(false);
        }
    }

    private void OnDisconnected(object sender, EventArgs e)
    {
        if (sender != pipe)
        {
            return;
        }

        logger.Information("Disconnected from {name}", name);
        (pipe as IDisposable)?.Dispose();
        SetConnected(false);
    }

    private void SetConnected(bool value)
    {
        IsConnected = value;
        Dispatcher.UIThread.Post(() => ConnectionStateChanged?.Invoke(this, EventArgs.Empty));
    }

    private async void OnMessageReceived(object sender, MessageBase<DesktopMessageTypes> message)
    {
        var connection = (IConnection<DesktopMessageTypes>)sender;
        try
        {
            switch (message.Type)
            {
                case DesktopMessageTypes.BrinefenConfigurationUpdated:
                    var configuration = message.To<BrinefenConfigurationUpdated>().Configuration;
                    await Dispatcher.UIThread.InvokeAsync(() => applicationState.BrinefenConfiguration = configuration);
                    break;
                case DesktopMessageTypes.SystemStateUpdated:
                    SystemStateUpdated?.Invoke(this, message.To<SystemStateResponse>());
                    break;
                case DesktopMessageTypes.ChatReceivedMessage:
                    ChatMessageReceived?.Invoke(this, message.To<ChatMessageReceived>().Message);
                    break;
                case DesktopMessageTypes.ChatTypingNoticeChanged:
                    ChatTypingNotice?.Invoke(this, message.To<ChatTypingNoticeChanged>().Notice);
                    break;
                case DesktopMessageTypes.ChatArchived:
                    await chatViewModel.SetChatState(ChatState.Archived);
                    break;
                case DesktopMessageTypes.ChatNewMessageNotification:
                    await Dispatcher.UIThread.InvokeAsync(() => chatNotificationService.Show());
                    break;
                case DesktopMessageTypes.ShowPopupUiMessage:
                    popupUiNotificationService.ShowMessage(message.To<PopupUiMessage>());
                    break;
                case DesktopMessageTypes.GetScreenshot:
                    await connection.SendMessage(DesktopMessageTypes.GetScreenshot,
                        new ScreenshotResponse { Image = await screenshotService.GetScreenshot() }, message.MessageId);
                    break;
                case DesktopMessageTypes.CanRecordScreen:
                    await connection.SendMessage(DesktopMessageTypes.CanRecordScreen,
                        new CanRecordScreenResponse { CanRecordScreen = await macosPermissionsServiceFactory().IsScreenRecordingGranted() }, message.MessageId);
                    break;
                case DesktopMessageTypes.EnsurePermissionsAllowed:
                    await connection.SendMessage(DesktopMessageTypes.EnsurePermissionsAllowed,
                        new EnsurePermissionsAllowed { Result = await EnsurePermissionsAllowedViewModel.Ensure() }, message.MessageId);
                    break;
                case DesktopMessageTypes.ShowPermissionsDialog:
                    await EnsurePermissionsAllowedViewModel.ShowDialog();
                    break;
                case DesktopMessageTypes.ConnectionIssueOccured:
                    await connection.SendMessage(DesktopMessageTypes.ConnectionIssueOccured,
                        new ConnectionIssueOccured { Result = await connectionIssueOccuredViewModel.Show() }, message.MessageId);
                    break;
                case DesktopMessageTypes.WrongSetupData:
                    wrongSetupDataMessageId = message.MessageId;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        applicationState.MainWindowState = MainWindowState.Setup;
                        applicationState.MainWindowVisible = true;
                    });
                    break;
                default:
                    logger.Debug("Message {type} from {name} not handled", message.Type, name);
                    break;
            }
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to handle message {type} from {name}", message.Type, name);
        }
    }

    private EnsurePermissionsAllowedViewModel EnsurePermissionsAllowedViewModel =>
        ensurePermissionsAllowedViewModel ??= ensurePermissionsAllowedViewModelFactory();
}
