/*
 * IMessageFactory that produces JSON messages, wrapping received header and bytes as they are and
 * delegating new messages to JsonMessage.Create.
 */
using System;

namespace EvroBex.Core.Communication.Json
{
    public class JsonMessageFactory : IMessageFactory
    {
        public MessageBase<TType> CreateMessage<TType>(MessageHeader header, byte[] payload) where TType : Enum
        {
            return new JsonMessage<TType>(header, payload);
        }

        public MessageBase<TType> CreateMessage<TType>(TType type, object payload, Guid? answerTo = null) where TType : Enum
        {
            return JsonMessage<TType>.Create(type, payload, answerTo);
        }
    }
}
