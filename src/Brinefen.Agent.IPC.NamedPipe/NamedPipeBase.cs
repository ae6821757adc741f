/*
 * Common send and receive logic over one pipe stream. Outgoing messages are built by the factory
 * and written under an async lock. ReadLoop reads framed messages and hands each one either to the
 * awaiter manager, when it answers a pending request, or to MessageReceived. Subclasses create
 * Pipe, start ReadLoop and call OnConnected, and IsConnected changes only through OnConnected and
 * OnDisconnected.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Serilog;

namespace Brinefen.Agent.IPC.NamedPipe;

public abstract class NamedPipeBase<TMessageType> : IConnection<TMessageType> where TMessageType : Enum
{
    private readonly AsyncLock _sendLock = new();
    private readonly IMessageFactory _messageFactory;
    private readonly CommunicationMessageAwaitManager<TMessageType> _awaiterManager = new();

    protected readonly string name;
    protected readonly ILogger logger;
    protected readonly IIpcSettings ipcSettings;

    protected NamedPipeBase(string name, ILogger logger, IMessageFactory messageFactory, IIpcSettings ipcSettings)
    {
        this.name = name;
        this.logger = logger;
        _messageFactory = messageFactory;
        this.ipcSettings = ipcSettings;
        // Computed once here, with the name as the format's first argument, so the settings are
        // read only at construction.
        FullPipeName = GetFullPipeName();
    }

    public bool IsConnected { get; private set; }

    protected string FullPipeName { get; }
    protected PipeStream Pipe { get; set; }

    public async Task SendMessage(TMessageType type, object payload, Guid? answerTo = null)
    {
        var message = _messageFactory.CreateMessage(type, payload, answerTo);
        await SendMessage(message).ConfigureAwait(false);
    }

    public async Task SendMessageSafe(TMessageType type, object payload, Guid? answerTo = null)
    {
        try
        {
            await SendMessage(type, payload, answerTo).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.Verbose(e, "Failed to send message to name pipe {messageType} {@message}", type, payload);
        }
    }

    public async Task SendMessage(MessageBase<TMessageType> message)
    {
        // With no pipe yet, the message is dropped without error, and a waiting request then runs
        // into its timeout.
        if (Pipe == null)
        {
            return;
        }

        // The lock keeps one message's header, payload and flush together, since concurrent sends
        // would otherwise interleave their bytes on the stream.
        using (await _sendLock.LockAsync())
        {
            await message.WriteTo(Pipe).ConfigureAwait(false);
            await Pipe.FlushAsync().ConfigureAwait(false);
        }
    }

    public async Task<MessageBase<TMessageType>> SendMessageAndWaitResponse(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
    {
        var message = _messageFactory.CreateMessage(type, payload, answerTo);
        // Registered before sending, so a reply that arrives before WaitResponse starts is still
        // matched by id.
        var awaiter = await _awaiterManager.RegisterMessage(message, awaitTimeout).ConfigureAwait(false);
        try
        {
            await SendMessage(message).ConfigureAwait(false);
            return await awaiter.WaitResponse().ConfigureAwait(false);
        }
        finally
        {
            // Runs after a reply, a timeout or a send failure; after a normal reply, Release has
            // already removed the entry and this removal does nothing.
            _awaiterManager.Unregister(message);
        }
    }

    public async Task<T> SendMessageAndWaitResponse<T>(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
    {
        var result = await SendMessageAndWaitResponse(type, payload, answerTo, awaitTimeout).ConfigureAwait(false);
        return result.To<T>();
    }

    protected async Task ReadLoop(CancellationToken cancellationToken = default)
    {
        try
        {
            var headerBuffer = new byte[30];

            // With throwOnEndOfStream false, ReadAtLeastAsync returns fewer than 30 bytes when the
            // peer closes, which ends the loop normally and reports a disconnect.
            while (Pipe != null && await Pipe.ReadAtLeastAsync(headerBuffer, 30, false, cancellationToken).ConfigureAwait(false) == 30)
            {
                var header = MessageHeader.FromByteArray(headerBuffer);
                var read = 0;
                // A zero length skips the inner loop and gives an empty payload. A negative length
                // makes this allocation throw, which the general catch reports as a disconnect.
                var contentBuffer = new byte[header.ContentLength];
                while (read < header.ContentLength)
                {
                    var length = header.ContentLength - read;
                    var bytesRead = await Pipe.ReadAsync(contentBuffer, read, length, cancellationToken).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        // The stream ended inside a payload; this is logged as a read failure and
                        // treated as a disconnect.
                        throw new EndOfStreamException();
                    }

                    read += bytesRead;
                }

                var message = _messageFactory.CreateMessage<TMessageType>(header, contentBuffer);
                logger.Debug("Message {messageId} of type {messageType} received.", message.MessageId, message.Type);
                // Release returns true only when a request is waiting for this id; all other
                // messages go to MessageReceived subscribers.
                if (!_awaiterManager.Release(message, CancellationToken.None))
                {
                    MessageReceived?.Invoke(this, message);
                }
            }

            logger.Information("client disconnected from named pipe {name}", name);
            OnDisconnected();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop without OnDisconnected, so IsConnected keeps its value
            // and no Disconnected event is raised.
            logger.Debug("Shutting down named pipe {name}", name);
        }
        catch (ObjectDisposedException)
        {
            logger.Information("client disconnected from named pipe {name}", name);
            OnDisconnected();
        }
        catch (Exception e)
        {
            logger.Warning(e, "can't read message from named pipe {name}", name);
            OnDisconnected();
        }
    }

    protected void OnConnected()
    {
        IsConnected = true;
        Connected?.Invoke(this, EventArgs.Empty);
    }

    protected void OnDisconnected()
    {
        IsConnected = false;
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private string GetFullPipeName()
    {
        return string.Format(ipcSettings.NamedPipeNameFormat, name);
    }

    public abstract bool Initialize();
    public event EventHandler Connected;
    public event EventHandler Disconnected;
    public event EventHandler<MessageBase<TMessageType>> MessageReceived;

    protected abstract void BeforePipeInitialization();
    protected abstract void AfterPipeInitialization();
}
