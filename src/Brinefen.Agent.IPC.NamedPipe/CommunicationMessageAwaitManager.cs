/*
 * Matches incoming replies to outstanding requests by message id. A sender registers an awaiter
 * before sending, the read loop calls Release with each incoming message, and the sender
 * unregisters once its wait is over.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Brinefen.Agent.IPC.NamedPipe;

public class CommunicationMessageAwaitManager<TMessageType> where TMessageType : Enum
{
    private readonly ConcurrentDictionary<Guid, CommunicationMessageAwaiter<TMessageType>> _awaiters = new();

    public Task<CommunicationMessageAwaiter<TMessageType>> RegisterMessage(MessageBase<TMessageType> message, TimeSpan? awaiterTimeout = null)
    {
        var awaiter = new CommunicationMessageAwaiter<TMessageType>(message.MessageId, awaiterTimeout);
        // If an awaiter with this id is already stored, TryAdd keeps the older one, and the
        // returned awaiter is never released, so its wait ends by timeout.
        _awaiters.TryAdd(message.MessageId, awaiter);
        return Task.FromResult(awaiter);
    }

    public void Unregister(MessageBase<TMessageType> message)
    {
        _awaiters.TryRemove(message.MessageId, out _);
    }

    public bool Release(MessageBase<TMessageType> message, CancellationToken ctx)
    {
        if (message == null || !_awaiters.TryGetValue(message.MessageId, out var awaiter))
        {
            return false;
        }

        awaiter.Release(message);
        _awaiters.TryRemove(message.MessageId, out _);

        return true;
    }
}
