/*
 * Fixed 30-byte header that frames each pipe message: a 6-byte signature, a 16-byte Guid, then the
 * message type and the payload length as 4-byte little-endian integers. FromByteArray parses and
 * checks it on receipt, and WriteTo writes the same layout.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using EvroBex.Core.Tools;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;

namespace Brinefen.Agent.IPC.NamedPipe;

public struct MessageHeader
{
    public byte[] Signature;
    public int MessageType;
    public int ContentLength;
    public Guid Guid;

    public static MessageHeader FromByteArray(byte[] buffer)
    {
        // Null, or any length other than 30, is rejected before parsing.
        if (buffer is not { Length: 30 })
        {
            throw new BrinefenException("Header length incorrect.");
        }

        using var stream = new MemoryStream(buffer);
        using var reader = new BinaryReader(stream);

        var signature = reader.ReadBytes(6);
        if (!signature.SequenceEqual(Constants.BrinefenMessageSignature))
        {
            throw new BrinefenException("Header signature checking failed.");
        }

        var guid = new Guid(reader.ReadBytes(16));
        var type = reader.ReadInt32();
        var length = reader.ReadInt32();
        return new MessageHeader
        {
            Guid = guid,
            Signature = signature,
            MessageType = type,
            ContentLength = length
        };
    }

    public async Task WriteTo(PipeStream pipe)
    {
        using var ms = new MemoryStream();

        using var writer = new BinaryWriter(ms);
        writer.Write(Signature);
        // Example: type 3 with a 120-byte payload puts bytes 03 00 00 00 at offsets 22-25 and 78
        // 00 00 00 at offsets 26-29.
        writer.Write(Guid.ToByteArray());
        writer.Write(MessageType);
        writer.Write(ContentLength);

        var messageBuffer = ms.ToArray();
        await pipe.WriteAsync(messageBuffer, 0, messageBuffer.Length);
    }
}
