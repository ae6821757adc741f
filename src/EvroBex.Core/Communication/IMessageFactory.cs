/*
 * Builds messages from a received header plus payload bytes, or from a type and an object to send.
 */
using System;

namespace EvroBex.Core.Communication
{
    public interface IMessageFactory
    {
        MessageBase<TType> CreateMessage<TType>(MessageHeader header, byte[] payload) where TType : Enum;
        MessageBase<TType> CreateMessage<TType>(TType type, object payload, Guid? answerTo = null) where TType : Enum;
    }
}
