/*
 * Message whose payload is UTF-8 JSON. Create serializes an object and builds a matching header,
 * To deserializes the payload back, and Type maps the header's integer type onto the enum.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Brinefen.Agent.IPC.NamedPipe.Json;

public class JsonMessage<TType> : MessageBase<TType> where TType : Enum
{
    public JsonMessage(MessageHeader header, byte[] payload) : base(header, payload)
    {
    }

    public override TResult To<TResult>()
    {
        return JsonConvert.DeserializeObject<TResult>(Encoding.UTF8.GetString(payload));
    }

    public override TType Type => (TType)Enum.ToObject(typeof(TType), header.MessageType);

    public static JsonMessage<TType> Create(TType type, object payload, Guid? answerTo = null)
    {
        var jsonPayload = JsonConvert.SerializeObject(payload);
        var payloadData = Encoding.UTF8.GetBytes(jsonPayload);
        // The header's id is answerTo when given, so a reply goes out with the request's id and
        // the requester's awaiter, keyed by that id, picks it up.
        var header = new MessageHeader
        {
            Guid = answerTo ?? Guid.NewGuid(),
            MessageType = Convert.ToInt32(type),
            ContentLength = payloadData.Length,
            Signature = Constants.BrinefenMessageSignature
        };
        return new JsonMessage<TType>(header, payloadData);
    }
}
