using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace EvroBex.Core.Communication
{
    /// <summary>
    /// MessageId comes from the header, so a request and its answer can share one id.
    /// </summary>
    public abstract class MessageBase<TType> where TType : Enum
    {
        /// <summary>
        /// Message headers
        /// </summary>
        protected MessageHeader header;
        /// <summary>
        /// Message payload
        /// </summary>
        protected byte[] payload;

        /// <summary>
        /// To message guid
        /// </summary>
        public Guid MessageId => header.Guid;

        protected MessageBase(MessageHeader header, byte[] payload)
        {
            this.header = header;
            this.payload = payload;
        }

        /// <summary>
        /// Deserializer from message to real type
        /// </summary>
        public abstract TResult To<TResult>();
        public abstract TType Type { get; }

        /// <summary>
        /// Header goes first so a reader learns ContentLength before the payload bytes.
        /// </summary>
        public async Task WriteTo(PipeStream writer)
        {
            await header.WriteTo(writer);
            // The whole payload is written; a null payload throws here.
            await writer.WriteAsync(payload, 0, payload.Length);
        }
    }
}
