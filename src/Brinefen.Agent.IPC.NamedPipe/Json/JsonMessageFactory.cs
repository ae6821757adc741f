/*
 * Produces JsonMessage instances, either wrapping received header and payload bytes or serializing
 * an outgoing object through JsonMessage.Create.
 */
using System;

namespace Brinefen.Agent.IPC.NamedPipe.Json;

public class JsonMessageFactory : IMessageFactory
{
    public MessageBase<TType> CreateMessage<TType>(MessageHeader header, byte[] payload) where TType : Enum => new JsonMessage<TType>(header, payload);

    public MessageBase<TType> CreateMessage<TType>(TType type, object payload, Guid? answerTo = null) where TType : Enum =>
        JsonMessage<TType>.Create(type, payload, answerTo);
}
