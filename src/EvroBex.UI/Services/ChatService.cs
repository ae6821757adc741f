/*
 * Connects the chat view model to the main service connection, relaying incoming messages and
 * typing notices and sending user text with retries. A ChatState for the view is derived from
 * three initialization flags and the system state's chat-connected flag, and is recomputed on
 * system state changes and when initialization ends or fails. Opening the chat window (state Chat
 * and visible) resets the view model, starts a background initialization loop and clears pending
 * notifications. Hiding it while connected closes the chat on the service. Messages that arrive
 * while the chat isn't on screen also go to the notification service.
 */
using Avalonia.Threading;
using Serilog;
using EvroBex.Contracts.Models.Chat;
using EvroBex.UI.Core;
using EvroBex.UI.Localization;
using EvroBex.UI.ViewModels;
using EvroBex.Core.Tools;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace EvroBex.UI.Services
{
    public class ChatService
    {
        public ChatService(ILogger logger,
            ChatViewModel chatViewModel,
            ISystemStateService systemStateService,
            BrinefenMainServiceConnection brinefenMainServiceConnection,
            ILocalizationContext localizationContext,
            ApplicationState applicationState,
            IChatNotificationService chatNotificationService)
        {
            this.logger = logger;
            this.chatViewModel = chatViewModel;
            this.systemStateService = systemStateService;
            this.brinefenMainServiceConnection = brinefenMainServiceConnection;
            this.localizationContext = localizationContext;
            this.applicationState = applicationState;
            this.chatNotificationService = chatNotificationService;

            brinefenMainServiceConnection.ChatMessageReceived += OnChatMessageReceived;
            brinefenMainServiceConnection.ChatTypingNotice += OnChatTypingNotice;
            systemStateService.StateChanged += OnSystemStateServiceStateChanged;
            chatViewModel.OnSendMessage += OnSendMessage;

            applicationState.PropertyChanged += OnApplicationStateChanged;
        }

        /// <summary>
        /// Either property change re-checks both values, so switching to the chat view and showing
        /// the window each lead to the same reset path; overlapping runs of Initialize return early
        /// while a loop is active.
        /// </summary>
        private async void OnApplicationStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(ApplicationState.MainWindowState):
                case nameof(ApplicationState.MainWindowVisible):
                        if(applicationState.MainWindowState == MainWindowState.Chat)
                        {
                            // With the chat view selected but the window hidden, the service's
                            // chat is closed, but only when the last known system state reported
                            // it connected.
                            if(applicationState.MainWindowVisible)
                            {
                                await chatViewModel.Reset();
                                Initialize();
                                chatNotificationService.ClearNotifications();
                            }
                            else if (isChatConnectionConnected)
                                await brinefenMainServiceConnection.ChatClose();
                        }
                    break;
            }
        }

        private async void OnSystemStateServiceStateChanged(object? sender, EventArgs e)
        {
            // A missing system state counts as disconnected.
            isChatConnectionConnected = systemStateService.State?.IsChatConnected ?? false;
            await UpdateChatState();
        }

        /// <summary>
        /// The connected flag is refreshed on every call, even when a loop is already running. The
        /// loop is started as a discarded task and keeps retrying until ChatInitialize and
        /// GetChatArchive both succeed in one pass.
        /// </summary>
        private void Initialize()
        {
            isChatConnectionConnected = systemStateService.State?.IsChatConnected ?? false;
            if(isInitializing)
                return;

            isInitializing = true;
            _ = Task.Factory.StartNew(async () =>
            {
                var retry = 0;

                // Each failure waits 10 s; the 50th also logs an error, marks initialization
                // failed so the view shows InitializationError, waits one more minute and restarts
                // the count. One full failing cycle is thus 49 × 10 s plus 60 s plus 10 s, about
                // 560 s plus call time.
                while(true)
                {
                    try
                    {
                        await brinefenMainServiceConnection.ChatInitialize();
                        await brinefenMainServiceConnection.GetChatArchive();

                        // isInitialized is never cleared in this class, so after the first success
                        // a later reopen re-runs both calls while the view reports Connected or
                        // ConnectionError.
                        isInitialized = true;
                        isInitializationFailed = false;
                        isInitializing = false;
                        await UpdateChatState();
                        break;
                    }
                    catch(Exception ex)
                    {
                        retry++;

                        if(retry >= 50)
                        {
                            logger.Error(ex, "Can't initialize chat, retry {Retry}", retry);
                            isInitializationFailed = true;
                            await UpdateChatState();
                            await Task.Delay(TimeSpan.FromMinutes(1));
                            retry = 0;
                        }
                        else
                            logger.Warning(exception: ex, "Can't initialize chat, retry {Retry}", retry);

                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                }
            });
        }

        private async Task UpdateChatState()
        {
            // Initialized and connected gives Connected, initialized but not connected gives
            // ConnectionError, not initialized after a failed cycle gives InitializationError,
            // otherwise Initializing.
            var state = isInitialized ? (isChatConnectionConnected ? ChatState.Connected : ChatState.ConnectionError) : (isInitializationFailed ? ChatState.InitializationError : ChatState.Initializing);
            await chatViewModel.SetChatState(state);
        }

        /// <summary>
        /// Every incoming message is added to the chat view; a notification is raised only when the
        /// chat isn't both selected and visible.
        /// </summary>
        private async void OnChatMessageReceived(object? sender, ChatMessage message)
        {
            await chatViewModel.AddNewMessages(message);

            if(applicationState.MainWindowVisible && applicationState.MainWindowState == MainWindowState.Chat)
                return;

            chatNotificationService.Show(message);
        }

        private void OnChatTypingNotice(object? sender, ChatTypingNotice e)
        {
            // The typing flag is set on the UI thread; the returned operation isn't awaited.
            Dispatcher.UIThread.InvokeAsync(() => chatViewModel.IsSomeoneTyping = e.Typing);
        }

        /// <summary>
        /// Makes up to 5 attempts; a null reply and an exception each use one. A null reply leaves
        /// lastError unchanged, so after five null replies the warning is logged without an
        /// exception. After the last failed attempt the error text is shown and the typed text is
        /// put back into the input.
        /// </summary>
        private async void OnSendMessage(object? sender, string text)
        {
            int retry = 0;
            Exception? lastError = null;

            while(retry < 5)
            {
                retry++;

                try
                {
                    var message = await brinefenMainServiceConnection.ChatSendMessage(text);

                    if(message == null)
                        continue;

                    // The reply's time stamp is replaced with the local clock before it is shown.
                    message.TimeStamp = DateTime.Now;

                    await chatViewModel.AddNewMessages(message);
                    return;
                }
                catch(Exception ex)
                {
                    logger.Debug(ex, "failed to send message, retry {retry}", retry);
                    lastError = ex;
                }
            }

            Func<Task> showError = async () => await Dispatcher.UIThread.InvokeAsync(() =>
            {
                logger.Warning(lastError, "failed to send message");
                chatViewModel.Error = localizationContext.LocalizableResources.Chat.ThereIsAProblemToSendYourMessage;
                chatViewModel.NewMessage = text;
            });

            await showError.SafeInvokeAsync();
        }

        private readonly ILogger logger;
        private readonly ChatViewModel chatViewModel;
        private readonly ISystemStateService systemStateService;
        private readonly BrinefenMainServiceConnection brinefenMainServiceConnection;
        private readonly ILocalizationContext localizationContext;
        private readonly ApplicationState applicationState;
        /// <summary>
        /// Written from system state in Initialize and on StateChanged; read when computing the
        /// state and when deciding whether to close the chat.
        /// </summary>
        private bool isChatConnectionConnected;
        private readonly IChatNotificationService chatNotificationService;
        private bool isInitialized;
        private bool isInitializationFailed;
        /// <summary>
        /// Cleared only on success, so while a loop keeps failing, later Initialize calls start no
        /// second loop.
        /// </summary>
        private bool isInitializing;
    }
}
