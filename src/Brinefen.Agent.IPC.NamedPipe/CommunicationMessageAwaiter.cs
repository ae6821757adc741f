/*
 * Holds one pending response for a message id and lets a caller await it with a limit. Release
 * completes the held task source, and WaitResponse awaits it for the given limit or the ten-second
 * default. A timeout is turned into a NamedPipeResponseTimeoutException that names the id.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Brinefen.Agent.Extensions.Tasks;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;

namespace Brinefen.Agent.IPC.NamedPipe;

public class CommunicationMessageAwaiter<TMessageType> where TMessageType : Enum
{
    private readonly Guid _messageId;
    private readonly TimeSpan _awaiterTimeout;
    private readonly TimeSpan _defaultAwaiterTimeout = TimeSpan.FromSeconds(10);
    private readonly TaskCompletionSource<MessageBase<TMessageType>> response = new();

    public CommunicationMessageAwaiter(Guid messageId, TimeSpan? awaiterTimeout = null)
    {
        _awaiterTimeout = awaiterTimeout ?? _defaultAwaiterTimeout;
        _messageId = messageId;
    }

    public async Task<MessageBase<TMessageType>> WaitResponse()
    {
        try
        {
            return await response.Task.TimeoutAfter(_awaiterTimeout);
        }
        catch (TimeoutException)
        {
            throw new NamedPipeResponseTimeoutException($"Response timeout. Didn't receive from server message with id {_messageId}");
        }
    }

    public void Release(MessageBase<TMessageType> message)
    {
        // TrySetResult ignores every call after the first, so a repeated reply keeps the first
        // message.
        response.TrySetResult(message);
    }
}
