/*
 * Base for typed messages holding a header and a raw payload. WriteTo sends the header followed
 * directly by the payload, and readers take ContentLength bytes after the header as the payload,
 * so the two must agree.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Brinefen.Agent.IPC.NamedPipe;

public abstract class MessageBase<TType> where TType : Enum
{
    protected MessageHeader header;
    protected byte[] payload;

    protected MessageBase(MessageHeader header, byte[] payload)
    {
        this.header = header;
        this.payload = payload;
    }

    public Guid MessageId => header.Guid;

    public abstract TResult To<TResult>();

    public async Task WriteTo(PipeStream writer)
    {
        await header.WriteTo(writer);
        await writer.WriteAsync(payload, 0, payload.Length);
    }

    public abstract TType Type { get; }
}
