/*
 * Keeps one Phoenix websocket channel for chat. Initialization first authorizes through the
 * backend. It then builds a channel that subscribes to archive, message, typing and reply events,
 * joins an account- and asset-specific topic, and reads the interaction id from the join reply.
 * Initialize retries every 10 seconds until connected. A disconnect triggers Reconnect, which
 * discards the channel and retries with exponential backoff under the same lock. Incoming messages
 * surface as events, and SendMessage and GetArchiveMessages reuse the stored topic and interaction
 * id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Backoff;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Svc.Services.Phoenix;
using EvroBex.Tools;

namespace EvroBex.Svc.Services.Chat;

public class ChatChannel : IChatChannel
{
    /// <summary>
    /// Event names are used both to subscribe and to send on the channel.
    /// </summary>
    private const string MessageTypeArchive = "archive";
    private const string MessageTypeMessage = "message";
    private const string MessageTypeTyping = "typing";
    private const string GetMessagesAfterType = "get_messages_after";
    /// <summary>
    /// Reconnect backoff settings: up to 20 retries, waiting 4000 ms and then 5000 ms (capped),
    /// each plus jitter.
    /// </summary>
    private const int MaxRetries = 20;
    private const int DelayMilliseconds = 2000;
    private const int MaxDelayMilliseconds = 5000;

    private readonly IBackendApi _backendApi;
    private readonly IEndpointConfig _endpointConfig;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared by Initialize and Reconnect so only one of them builds a channel at a time. Reconnect
    /// calls InitializeInternal directly because this lock is not reentrant.
    /// </summary>
    private readonly AsyncLock _initializeLock = new();
    private readonly ExponentialBackoff.Factory _backoffFactory;
    /// <summary>
    /// Non-null means a channel exists, and InitializeInternal then treats the chat as connected.
    /// </summary>
    private PhoenixChannel _channel;
    /// <summary>
    /// Stays 0 until a join reply supplies it; GetArchiveMessages does nothing while it is 0.
    /// </summary>
    private int _interactionId;
    private bool _isConnected;
    private string _topic;

    public ChatChannel(ILogger logger, IBackendApi backendApi, IEndpointConfig endpointConfig, ExponentialBackoff.Factory backoffFactory)
    {
        _logger = logger;
        _backendApi = backendApi;
        _endpointConfig = endpointConfig;
        _backoffFactory = backoffFactory;
    }

    public event EventHandler<ChatMessage> ChatMessageReceived;

    public event EventHandler<ChatTypingNotice> ChatTypingNoticeReceived;
    public event EventHandler ConnectionStateChanged;

    public event EventHandler<PhoenixEnvelope> ChatArchived;

    public bool IsConnected
    {
        get => _isConnected;
        // Raises ConnectionStateChanged only when the value actually changes.
        private set
        {
            if (_isConnected == value)
            {
                return;
            }

            _isConnected = value;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Never returns false: it loops until InitializeInternal succeeds, so callers wait as long as
    /// authorization or joining keeps failing. It also waits while Reconnect holds the lock.
    /// </summary>
    public async Task<bool> Initialize()
    {
        using (await _initializeLock.LockAsync())
        {
            while (!await InitializeInternal())
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
        return true;
    }

    /// <summary>
    /// When no channel exists, the Dispose line throws and the catch logs a warning, leaving
    /// IsConnected as it was.
    /// </summary>
    public async Task Close()
    {
        try
        {
            await new Func<Task>(async () =>
            {
                await _channel.Stop();
            }).SafeInvokeAsync("");
            _channel.Dispose();
            _channel = null;

            IsConnected = false;
            _logger.Information("Chat closed");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to close chat channel");
        }
    }

    /// <summary>
    /// Returns (null, null) when not connected, when the message is null or empty, when the channel
    /// gives no reply handler, or when an exception occurs. On success the returned ChatMessage has
    /// no server Id yet; the caller waits on the handler to get one.
    /// </summary>
    public async Task<(IPhoenixReplyHandler, ChatMessage)> SendMessage(string message)
    {
        try
        {
            if (!_isConnected)
            {
                return (null, null);
            }

            if (string.IsNullOrEmpty(message))
            {
                return (null, null);
            }

            var payload = new
            {
                interaction_id = _interactionId,
                content = message,
                local_id = "local-message-" + DateTime.Now.Ticks
            };

            var handler = await _channel.Send(Phoenix.Phoenix.MakeEnvelope(_topic, MessageTypeMessage, null, payload));

            if (handler == null)
            {
                return (null, null);
            }

            var result = new ChatMessage
            {
                InteractionId = payload.interaction_id,
                Content = payload.content,
                LocalId = payload.local_id,
            };

            return (handler, result);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to send message");
        }

        return (null, null);
    }

    /// <summary>
    /// Requests up to 100 messages for the current interaction. Only the reply status is checked
    /// here, and nothing is returned to the caller.
    /// </summary>
    public async Task GetArchiveMessages()
    {
        try
        {
            if (_interactionId == 0)
            {
                return;
            }

            var payload = new
            {
                interaction_id = _interactionId,
                limit = 100
            };

            var handler = await _channel.Send(Phoenix.Phoenix.MakeEnvelope(_topic, GetMessagesAfterType, null, payload));
            var result = (await handler.WaitReply()).To<ChatStatusResponse>();
            if (result.Status != ChatStatus.Ok)
            {
                _logger.Error("Unable to retrieve message history");
            }

        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to retrieve message history for interaction");
        }
    }

    /// <summary>
    /// Reports the connection result and mirrors it into IsConnected. On any failure it disposes
    /// any partly built channel and clears the field, so the next attempt starts fresh.
    /// </summary>
    private async Task<bool> InitializeInternal()
    {
        try
        {
            if (_channel != null)
            {
                // An existing channel counts as connected; nothing checks whether it is still
                // live.
                return IsConnected = true;
            }

            _logger.Information("Chat initialization");
            var chatAuth = await _backendApi.ChatAuthorize();
            if (chatAuth == null)
            {
                _logger.Warning("Failed to initialize chat: not authorized");
                return IsConnected = false;
            }

            _channel = new PhoenixChannel(c =>
            {
                // The topic is assigned inside the configuration callback, so it is set only when
                // PhoenixChannel runs this callback.
                _topic = $"account:asset:{chatAuth.AccountId}:{chatAuth.AssetId}";
                c.Connect(_endpointConfig.ChatUrl)
                    .With("token", chatAuth.Token)
                    .Subscribe<PhoenixEnvelope>(MessageTypeArchive, HandleMessageTypeArchive)
                    .Subscribe<ChatMessage>(MessageTypeMessage, HandleMessageTypeMessage)
                    .Subscribe<ChatTypingNotice>(MessageTypeTyping, HandleMessageTypeTyping)
                    .Subscribe<ChatResponse>(Phoenix.Phoenix.Reply, HandleReply)
                    .Disconnected(OnDisconnected)
                    .Join(_topic);
            }, _logger);

            var handlers = await _channel.Start();
            // The first returned handler is used as the join reply; a null or empty result counts
            // as a failed start.
            var joinHandler = handlers?.FirstOrDefault();

            if (joinHandler == null)
            {
                _logger.Warning("Failed to connect to websocket {url}", _endpointConfig.ChatUrl);
                new Action(() =>
                {
                    _channel?.Dispose();
                }).SafeInvoke();
                _channel = null;
                return IsConnected = false;
            }

            // The join reply carries the interaction id that later sends and history requests
            // need.
            var chatResponseWrapper = JsonConvert.DeserializeObject<ChatResponseWrapper>((await joinHandler.WaitReply()).Payload.ToString());
            _interactionId = chatResponseWrapper.Response.InteractionId;
            _logger.Information("Chat initialized");
            return IsConnected = true;
        }
        catch (Exception ex)
        {
            _logger.FlurlAsWarningOtherwiseError(ex, "Failed to initialize chat channel");
            new Action(() =>
            {
                _channel?.Dispose();
            }).SafeInvoke();
            _channel = null;
            return IsConnected = false;
        }
    }

    /// <summary>
    /// Declared async void to fit the Disconnected callback, which takes no task.
    /// </summary>
    private async void OnDisconnected()
    {
        await new Func<Task>(Reconnect).SafeInvokeAsync("ChatChannel.Reconnect");
    }
    
    /// <summary>
    /// The channel is cleared before retrying; otherwise InitializeInternal would find the old
    /// channel and report success at once. After the backoff gives up, no further retry happens
    /// here until Initialize is called again.
    /// </summary>
    private async Task Reconnect()
    {
        _logger.Information("Chat channel disconnected. Going to reconnect");
        using var initializeLock = await _initializeLock.LockAsync();
        IsConnected = false;
        new Action(() =>
        {
            _channel?.Dispose();
        }).SafeInvoke();
        _channel = null;

        var exponentialBackoff = _backoffFactory(MaxRetries, DelayMilliseconds, MaxDelayMilliseconds);
        try
        {
            var success = await exponentialBackoff.ExecuteAsync(async () => await InitializeInternal());
            if (!success)
            {
                _logger.Error("Failed to reconnect to chat-chat after {MaxRetries} retries", MaxRetries);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to re-initialize live chat after disconnection");
        }
    }

    /// <summary>
    /// Reply messages need no action in this subscription.
    /// </summary>
    private static Task HandleReply(IConsumeContext<ChatResponse> arg)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// This handler and the two below raise their events synchronously, within the channel's
    /// consume call.
    /// </summary>
    private Task HandleMessageTypeTyping(IConsumeContext<ChatTypingNotice> arg)
    {
        ChatTypingNoticeReceived?.Invoke(this, arg.Message);
        return Task.CompletedTask;
    }

    private Task HandleMessageTypeMessage(IConsumeContext<ChatMessage> arg)
    {
        ChatMessageReceived?.Invoke(this, arg.Message);
        return Task.CompletedTask;
    }

    private Task HandleMessageTypeArchive(IConsumeContext<PhoenixEnvelope> arg)
    {
        ChatArchived?.Invoke(this, arg.Message);
        return Task.CompletedTask;
    }
}
