/*
 * Message whose payload is UTF-8 JSON: Create serializes an object with Json.NET and builds a
 * matching header, and To deserializes the bytes back into the requested type.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace EvroBex.Core.Communication.Json
{
    public class JsonMessage<TType> : MessageBase<TType> where TType : Enum
    {
        public JsonMessage(MessageHeader header, byte[] payload) : base(header, payload)
        {
        }

        public override TResult To<TResult>()
        {
            return JsonConvert.DeserializeObject<TResult>(Encoding.UTF8.GetString(payload)); 
        }

        /// <summary>
        /// Enum.ToObject does not check that the integer is a defined member, so unknown type
        /// numbers still yield a value.
        /// </summary>
        public override TType Type => (TType) Enum.ToObject(typeof(TType), header.MessageType);

        public static JsonMessage<TType> Create(TType type, object payload, Guid? answerTo = null)
        {
            var jsonContent = JsonConvert.SerializeObject(payload);
            byte[] contentBytes = Encoding.UTF8.GetBytes(jsonContent);
            // Using answerTo as the Guid makes a reply carry its request's id, which the await
            // manager matches on; ContentLength counts UTF-8 bytes.
            var header = new MessageHeader()
            {
                Guid = answerTo ?? Guid.NewGuid(),
                MessageType = Convert.ToInt32(type),
                ContentLength = contentBytes.Length,
                Signature = Constants.BrinefenMessageSignature
            };
            return new JsonMessage<TType>(header, contentBytes);
        }
    }
}
