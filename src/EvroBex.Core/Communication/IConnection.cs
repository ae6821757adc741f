/*
 * Contract for a two-way message channel: it raises events on connect, disconnect and incoming
 * messages, and sends messages either on their own or paired with an awaited reply, which can be
 * parsed into T.
 */
using System;
using System.Threading.Tasks;

namespace EvroBex.Core.Communication
{
    public interface IConnection<TMessageType> where TMessageType : Enum
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler<MessageBase<TMessageType>> MessageReceived;
        
        Task SendMessage(TMessageType type, object payload, Guid? answerTo = null);
        Task SendMessage(MessageBase<TMessageType> message);
        Task SendMessageSafe(TMessageType type, object payload, Guid? answerTo = null);
        Task<MessageBase<TMessageType>> SendMessageAndWaitResponse(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null);
        Task<T> SendMessageAndWaitResponse<T>(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null);
    }
}
