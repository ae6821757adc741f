/*
 * Fixed 30-byte binary header that precedes every payload: 6 signature bytes, a 16-byte Guid, then
 * the type and the content length as 4-byte integers. WriteTo emits the fields in that order and
 * FromByteArray reads them back, rejecting any other length or a wrong signature.
 */
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using EvroBex.Contracts;

namespace EvroBex.Core.Communication
{
    public struct MessageHeader
    {
        public byte[] Signature;
        public int MessageType;
        public int ContentLength;
        public Guid Guid;
        
        public static MessageHeader FromByteArray(byte[] buffer)
        {
            // Also rejects null, since null?.Length is null and compares unequal to 30.
            if (buffer?.Length != 30)
                throw new BrinefenException("Header length incorrect.");

            byte[] signature;
            Guid guid;
            int type, contentLength;
            
            using (var stream = new MemoryStream(buffer))
            using (var reader = new BinaryReader(stream))
            {
                signature = reader.ReadBytes(6);
                if(!signature.SequenceEqual(Constants.BrinefenMessageSignature))
                    throw new BrinefenException("Header signature checking failed.");
                
                // The 16 bytes follow Guid.ToByteArray's layout, matching WriteTo.
                guid = new Guid(reader.ReadBytes(16));
                type = reader.ReadInt32();
                contentLength = reader.ReadInt32();
                
                return new MessageHeader{Guid = guid, Signature = signature, MessageType = type, ContentLength = contentLength};
            }
        }

        public async Task WriteTo(PipeStream pipe)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Signature);
                writer.Write(Guid.ToByteArray());
                writer.Write(MessageType);
                writer.Write(ContentLength);
                // Building the header in memory first sends it to the pipe as one write.
                var buffer = ms.ToArray();
                await pipe.WriteAsync(buffer, 0, buffer.Length);
            }
        }
    }
}
