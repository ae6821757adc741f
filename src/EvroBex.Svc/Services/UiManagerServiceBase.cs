/*
 * Bridges the background service and the per-user desktop UI processes over a multi-user named
 * pipe. The constructor wires up chat channel events and pipe events; Initialize must run
 * afterwards to open the pipe, re-open it after disconnects and every five minutes, and forward
 * system state changes. Outbound calls either send one-way notifications or send a request and
 * wait for a typed reply, each with its own retry or fallback rule. Inbound messages pass through
 * a fixed switch for registration, configuration and report requests, then go to every injected
 * handler that lists the message type. The user names of registered UI processes are shared state,
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Chat;
using EvroBex.Svc.Services.Phoenix;
using EvroBex.Svc.Services.SystemState;
using EvroBex.Tools;
using Brinefen.Core.Common.Platform;
using Brinefen.Agent.DataModels.Contracts.EventArgs;

namespace EvroBex.Svc.Services
{
    public class UiManagerServiceBase : IUiManagerServiceBase
    {
        /// <summary>
        /// Materialized once, so the handler sequence is not re-enumerated for every incoming
        /// message.
        /// </summary>
        private readonly IDesktopMessageHandler[] _desktopMessageHandlers;
        private readonly IDeviceConfig _deviceConfig;
        private readonly IFileSystemTools _fileSystemTools;
        private readonly IInstanceSummaryService _instanceSummary;
        private readonly ILogger _logger;
        private readonly MultiUserNamedPipeServer<DesktopMessageTypes> _pipeServer;
        private readonly IProcessTools _processTools;
        private readonly IStateConfigService _stateConfigService;
        private readonly ISystemStateService _systemStateService;
        /// <summary>
        /// User names of registered UI processes, added on registration and removed on disconnect.
        /// A name registered twice appears twice, and each disconnect removes one entry. Most
        /// access locks on the list itself.
        /// </summary>
        private readonly List<string> _uiProcesses = new List<string>();
        /// <summary>
        /// Message id from the last wrong-setup reply, passed back on the next request so it
        /// continues the same message flow. It is null until the first reply arrives.
        /// </summary>
        private Guid? _setupDataMessageFlowId;

        protected UiManagerServiceBase(
            string name,
            ILogger logger,
            ISystemApi systemApi,
            IChatChannel chatChannel,
            IDeviceConfig deviceConfig,
            IProcessTools processTools,
            IFileSystemTools fileSystemTools,
            ISystemStateService systemStateService,
            IInstanceSummaryService instanceSummary,
            IEnumerable<IDesktopMessageHandler> desktopMessageHandlers, IStateConfigService stateConfigService,
            NamedPipeServer<DesktopMessageTypes>.Factory pipeServerFactory
        )
        {
            _logger = logger;
            _instanceSummary = instanceSummary;
            _stateConfigService = stateConfigService;
            _desktopMessageHandlers = desktopMessageHandlers.ToArray();
            _deviceConfig = deviceConfig;
            _processTools = processTools;
            _fileSystemTools = fileSystemTools;
            _systemStateService = systemStateService;
            chatChannel.ChatMessageReceived += ChatChannelOnMessageReceived;
            chatChannel.ChatTypingNoticeReceived += ChatChannelOnChatTypingNoticeReceived;
            chatChannel.ChatArchived += ChatChannelOnChatArchived;
            // Name is a get-only property, so it can only be assigned in the constructor; the
            // assignment inside the argument list both sets it and passes it to the pipe server.
            _pipeServer = new MultiUserNamedPipeServer<DesktopMessageTypes>(Name = $"com.brinefen.{name}", logger, systemApi,
                pipeServerFactory);
            _pipeServer.Connected += PipeServerOnConnected;
            _pipeServer.UserDisconnected += PipeServerOnDisconnected;
            _pipeServer.MessageReceived += PipeServerOnMessageReceived;
        }

        private string Name { get; }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while registrations and
        /// disconnects change the list.
        /// </summary>
        public string[] ConnectedUiProcesses { get { lock (_uiProcesses) return _uiProcesses.ToArray(); } }

        /// <summary>
        /// Asks the UI whether the screen can be recorded. Any failure, including a missing reply,
        /// yields false instead of an exception.
        /// </summary>
        public async Task<bool> CanRecordScreen()
        {
            try
            {
                _logger.Information("UIManager: screenshot requested");
                var result =
                    await _pipeServer.SendMessageAndWaitResponse<CanRecordScreenResponse>(DesktopMessageTypes
                        .CanRecordScreen, new { });
                return result.CanRecordScreen;
            }
            catch (Exception ex)
            {
                _logger.Information(ex, "UIManager: Failed to get can record screen");
                return false;
            }
        }

        public event EventHandler<UiProcessRegistration> Connected;
        public async Task<ConnectionIssueOccuredResult> ConnectionIssueOccured()
        {
            // Makes up to four attempts, each waiting up to an hour for the UI's answer, with a
            // five-second pause after each failure. If all four fail, DesktopIssue is returned, so
            // the worst case is about four hours plus 20 seconds.
            for (var i = 0; i < 4; i++)
                try
                {
                    var result =
                        await _pipeServer.SendMessageAndWaitResponse<ConnectionIssueOccured>(
                            DesktopMessageTypes.ConnectionIssueOccured, new { }, default,
                            TimeSpan.FromHours(1));
                    _logger.Information("UIManager: get {@Result} for connection error request", result);
                    return result.Result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "UIManager: failed to get response on connection error request");
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }

            return ConnectionIssueOccuredResult.DesktopIssue;
        }

        /// <summary>
        /// Polls the UI until it gives a final answer on screen-recording permission. RecheckLater
        /// waits ten seconds and asks again with no limit; only exceptions count toward giving up.
        /// </summary>
        public async Task<EnsureScreenRecordAllowedResult> EnsurePermissionsAllowed()
        {
            int errors = 0;
            while (true)
                try
                {
                    var result =
                        await _pipeServer
                            .SendMessageAndWaitResponse<EnsurePermissionsAllowed>(DesktopMessageTypes
                                .EnsurePermissionsAllowed, new { }, default,
                                TimeSpan.FromSeconds(10));
                    _logger.Information("UIManager: get {@result} for screen recording request", result);
                    if (result.Result != EnsureScreenRecordAllowedResult.RecheckLater)
                        return result.Result;
                    // A successful reply resets the counter, so only ten consecutive failures end
                    // the loop.
                    errors = 0;
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    errors++;
                    // For example, after the third consecutive failure the warning reports 7
                    // attempts left; the tenth failure returns DesktopIssue without another delay.
                    if (errors >= 10)
                    {
                        _logger.Error(ex, "UIManager: failed to ensure screen recording allowed");
                        return EnsureScreenRecordAllowedResult.DesktopIssue;
                    }

                    _logger.Warning(ex, "UIManager: failed to ensure screen recording allowed - will try another {timesLeft} times",
                        10 - errors);
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
        }

        /// <summary>
        /// Returns at once, because pipe setup runs on a thread-pool task. If the first pipe
        /// initialization throws, the reconnect handler, the state subscription and the periodic
        /// loop are never set up, and only the error is logged.
        /// </summary>
        public void Initialize()
        {
            Task.Run(async () =>
            {
                try
                {
                    await _pipeServer.Initialize();
                    // Re-runs pipe initialization after every disconnect, without awaiting it.
                    _pipeServer.Disconnected += (s, e) => { _pipeServer.Initialize().SafeInvokeAsync("Pipe server initialize"); };
                    // Subscribed only after the pipe is open, so state pushes are not attempted
                    // before initialization.
                    _systemStateService.StateChanged += SendSystemStateChanged;
                    _logger.Information("UIManagerService initialized");
                    // Started without being awaited; the loop never ends.
                    Task.Run(() => LoopPipeServerInitialize());
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to initialize UiManagerService");
                }
            });
        }

        /// <summary>
        /// The payload is an empty object; the message type alone carries the notice.
        /// </summary>
        public async Task NewChatMessageNotification()
        {
            await _pipeServer.SendMessageSafe(DesktopMessageTypes.NewChatMessageNotification, new { });
        }

        /// <summary>
        /// Returns the image bytes, or null on any failure; SaveScreenshotToFile relies on that
        /// null.
        /// </summary>
        public async Task<byte[]> RequestScreenshot()
        {
            try
            {
                _logger.Information("UIManager: screenshot requested");
                var result =
                    await _pipeServer.SendMessageAndWaitResponse<ScreenshotResponse>(DesktopMessageTypes.Screenshot, new { });
                return result.Image;
            }
            catch (Exception ex)
            {
                _logger.Information(ex, "UIManager: Failed to get screenshot");
                return null;
            }
        }

        public async Task<bool> SaveScreenshotToFile(string filePath)
        {
            try
            {
                var image = await RequestScreenshot();
                if (image == null)
                    return false;
                // Any existing file is removed before the new bytes are written.
                _fileSystemTools.DeleteFile(filePath);
                _fileSystemTools.WriteAllBytes(filePath, image);
                _logger.Information("UIManager: Screenshot was saved to the file {path}", filePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "UIManager: Failed to save screenshot to the file {path}", filePath);
                return false;
            }
        }

        /// <summary>
        /// Sends the device id, the service version and, when the device has a UUID, the instance
        /// summary to the UI. Any failure, including a failed send, is logged as a warning and not
        /// rethrown.
        /// </summary>
        public async Task SendBrinefenConfigurationUpdated()
        {
            try
            {
                var count = 0;
                // Waits for at least one UI registration, up to 30 polls of 100 ms (about three
                // seconds). The check passes while count is 0 through 29, so at most 30 delays
                // run.
                while (count++ < 30 && ConnectedUiProcesses.Length == 0)
                    await Task.Delay(100);

                if (ConnectedUiProcesses.Length == 0)
                {
                    _logger.Warning("SendBrinefenConfigurationUpdatedToUi failed. No UI connected");
                    return;
                }

                var message = new BrinefenConfigurationUpdated
                {
                    Configuration = new BrinefenConfiguration
                    {
                        Uuid = _deviceConfig.DeviceUuid,
                        Versions = new BrinefenConfigurationVersionsInfo
                        {
                            SvcVersion = GetAppVersion()
                        }
                    }
                };
                // The instance summary is fetched only when the device has a UUID.
                if (!string.IsNullOrEmpty(_deviceConfig.DeviceUuid))
                    message.Configuration.InstanceSummary = await _instanceSummary.GetInstanceSummary();

                await SendBrinefenConfigurationUpdatedToPipe(message);
                _logger.Information("SendBrinefenConfigurationUpdatedToUi finished successfully");
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to send brinefen configuration updated");
            }
        }

        /// <summary>
        /// Waits with no time limit until a UI has registered, then waits up to one day for the
        /// reply. Exceptions propagate to the caller.
        /// </summary>
        public async Task SendWrongSetupDataToUi()
        {
            await WaitForConnectedUi();
            var result =
                await _pipeServer.SendMessageAndWaitResponse(DesktopMessageTypes.ProbableWrongSetupForm,
                    new WrongSetupDataRequest(), _setupDataMessageFlowId, TimeSpan.FromDays(1));

            // Keeps the reply's id so the next call continues the same flow.
            _setupDataMessageFlowId = result.MessageId;
        }

        /// <summary>
        /// Returns false instead of throwing when the send fails.
        /// </summary>
        public async Task<bool> ShowPopupUiMessage(PopupUiMessage message)
        {
            try
            {
                await _pipeServer.SendMessage(DesktopMessageTypes.Popup, message);
                _logger.Information("UIManager: shown ui popup {@message}", message);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "UIManager: failed to show ui popup {@message}", message);
                return false;
            }
        }

        public async Task<bool> ShowPermissionsDialog()
        {
            try
            {
                // The dialog needs no payload, so null is sent.
                await _pipeServer.SendMessage(DesktopMessageTypes.PermissionsDialog, null);
                _logger.Information("UIManager: permissions dialog is shown");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "UIManager: Failed to show permissions dialog");
                return false;
            }
        }

        /// <summary>
        /// Chat events are forwarded as pipe notifications. These handlers are async void, so
        /// whoever raises the events does not wait for the send.
        /// </summary>
        private async void ChatChannelOnChatArchived(object sender, PhoenixEnvelope e)
        {
            await _pipeServer.SendMessageSafe(DesktopMessageTypes.ChatArchived, new { });
        }

        private async void ChatChannelOnChatTypingNoticeReceived(object sender, EvroBex.Contracts.Models.Chat.ChatTypingNotice e)
        {
            var notice = new ChatTypingNoticeChanged
            {
                Notice = e
            };

            await _pipeServer.SendMessageSafe(DesktopMessageTypes.ChatNoticeChanged, notice);
        }

        private async void ChatChannelOnMessageReceived(object sender,
            EvroBex.Contracts.Models.Chat.ChatMessage message)
        {
            var chatMessageReceived = new ChatMessageReceived
            {
                Message = message
            };

            await _pipeServer.SendMessageSafe(DesktopMessageTypes.ChatMessageReceived, chatMessageReceived);
        }

        /// <summary>
        /// Reads the version from meta/version.json beside the running assembly. Returns "not
        /// found" when the read yields null or any step throws, including when the file has no
        /// Version.
        /// </summary>
        private string GetAppVersion()
        {
            try
            {
                var versionsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "meta", "version.json");
                return _fileSystemTools
                    .ReadAllTextAs<ApplicationVersionInfo>(versionsPath)
                    ?.Version
                    .ToString() ?? "not found";
            }
            catch (Exception e)
            {
                _logger.Error(e, "Can't define Svc version");
                return "not found";
            }
        }

        /// <summary>
        /// Re-runs pipe initialization every five minutes for the life of the process; the first
        /// run comes five minutes after Initialize.
        /// </summary>
        private async Task LoopPipeServerInitialize()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(5));
                await _pipeServer.Initialize().SafeInvokeAsync("Pipe server initialize");
            }
            // ReSharper disable once FunctionNeverReturns
        }

        private void PipeServerOnConnected(object sender, EventArgs e)
        {
            _logger.Debug("UI process connected");
        }

        /// <summary>
        /// Removes one entry for the disconnected user and logs who remains, under the same lock
        /// used at registration.
        /// </summary>
        private void PipeServerOnDisconnected(object sender, UserEventArgs e)
        {
            lock (_uiProcesses)
            {
                _uiProcesses.Remove(e.UserName);

                _logger.Information("User {username} disconnected. Remained users: {Users}", e.UserName,
                    string.Join(",", _uiProcesses));
            }
        }

        /// <summary>
        /// Built-in message types go through the switch first; then every injected handler whose
        /// MessageTypes contains the type also runs, so one message can reach both. Handler tasks
        /// are not awaited, so the catch below only sees exceptions raised before a handler's first
        /// await.
        /// </summary>
        private void PipeServerOnMessageReceived(object sender, MessageBase<DesktopMessageTypes> e)
        {
            try
            {
                // The connection passed to handlers is the pipe instance that raised the event,
                // which lets a handler reply on it.
                var pipe = sender as NamedPipeServer<DesktopMessageTypes>;
                switch (e.Type)
                {
                    case DesktopMessageTypes.ProcessRegistration:
                        UiProcessRegistrationInvoke(e);
                        break;
                    case DesktopMessageTypes.RequestBrinefenConfiguration:
                        RequestBrinefenConfiguration();
                        break;
                    case DesktopMessageTypes.RequestDebugReport:
                        SendDebugLogs();
                        break;
                }

                foreach (var handler in _desktopMessageHandlers.Where(p =>
                             p.MessageTypes?.Contains(e.Type) == true))
                    handler.Invoke(pipe, e);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "can't process message form pipe {pipeName} {@message}", Name, e);
            }
        }

        private async void RequestBrinefenConfiguration()
        {
            await SendBrinefenConfigurationUpdated();
        }

        private void SendDebugLogs()
        {
            _logger.Information("Requested report CPU usage");

            // The command's returned output is discarded.
            _processTools.CreateProcessAndGetOutput("/usr/local/bin/brinefen report-cpu-usage");
        }

        private async Task SendBrinefenConfigurationUpdatedToPipe(BrinefenConfigurationUpdated message)
        {
            await _pipeServer.SendMessage(DesktopMessageTypes.BrinefenConfigurationUpdated, message);
        }

        /// <summary>
        /// Pushes the whole current state, unrequested, each time alerts or chat connectivity
        /// change.
        /// </summary>
        private async void SendSystemStateChanged(object sender, EventArgs eventArgs)
        {
            await _pipeServer.SendMessageSafe(DesktopMessageTypes.SystemStateResponse, _systemStateService.GetSystemState());
        }

        /// <summary>
        /// Records the user, saves it as the last user, echoes the registration back under the
        /// request's MessageId so the UI can match the reply, and only then raises Connected. If
        /// the echo fails, the user stays in the list but Connected is not raised.
        /// </summary>
        private async void UiProcessRegistrationInvoke(MessageBase<DesktopMessageTypes> args)
        {
            try
            {
                var message = args.To<UiProcessRegistration>();
                lock (_uiProcesses)
                    _uiProcesses.Add(message.Username);
                _stateConfigService.LastUser = message.Username;
                _stateConfigService.Save();
                await _pipeServer.SendMessage(DesktopMessageTypes.ProcessRegistration, message, args.MessageId);
                _logger.Information("UI Process connected {processName}", message.Username);
                Connected?.Invoke(this, message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "can't process message form pipe {pipeName} {@message}", Name, args);
            }
        }

        /// <summary>
        /// Polls every half second with no time limit.
        /// </summary>
        private async Task WaitForConnectedUi()
        {
            while (_uiProcesses.Count == 0)
            {
                _logger.Verbose("no ui processes connected. waiting");
                await Task.Delay(TimeSpan.FromSeconds(.5));
            }
        }
    }
}
