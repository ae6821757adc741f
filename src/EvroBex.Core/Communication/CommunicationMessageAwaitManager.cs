/*
 * Pairs outgoing requests with their replies: each registered message gets an awaiter keyed by its
 * MessageId, and Release hands an incoming message to the awaiter with the same id, then removes
 * that entry so it is released through here at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EvroBex.Core.Communication
{
    public class CommunicationMessageAwaitManager<TMessageType> where TMessageType : Enum
    {
        private readonly ConcurrentDictionary<Guid, CommunicationMessageAwaiter<TMessageType>> awaiters = new ConcurrentDictionary<Guid, CommunicationMessageAwaiter<TMessageType>>();

        public Task<CommunicationMessageAwaiter<TMessageType>> RegisterMessage(MessageBase<TMessageType> message, TimeSpan? awaiterTimeout = null)
        {
            var awaiter = new CommunicationMessageAwaiter<TMessageType>(message.MessageId, awaiterTimeout);
            awaiters.TryAdd(message.MessageId, awaiter);
            return Task.FromResult(awaiter);
        }

        public bool Release(MessageBase<TMessageType> message, CancellationToken ctx)
        {
            // A false result tells the caller the message answers no registered request.
            if (message == null || !awaiters.TryGetValue(message.MessageId, out var waiter))
                return false;

            waiter.Release(message);
            awaiters.TryRemove(message.MessageId, out _);
            return true;
        }
    }
}
