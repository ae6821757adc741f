/*
 * Holds one Phoenix message as ref, topic, event and payload, with the JSON property names that
 * System.Text.Json uses.
 */
using System.Text.Json.Serialization;

namespace EvroBex.Svc.Services.Phoenix
{
    public class PhoenixEnvelope
    {
        public PhoenixEnvelope() { }
        public PhoenixEnvelope(string @ref, string topic, string @event, object payload)
        {
	        Ref = @ref;
	        Topic = topic;
	        Event = @event;
	        Payload = payload;
        }
        
        [JsonPropertyName("ref")]
        public string Ref { get; set; }
        [JsonPropertyName("topic")]
        public string Topic { get; set; }
        [JsonPropertyName("event")] 
        public string Event { get; set; }
        [JsonPropertyName("payload")]
        public object Payload { get; set; }

        /// <summary>
        /// A JsonElement or JObject payload is turned back into JSON text and deserialised with
        /// Newtonsoft. Any other payload is cast, which gives null when it isn't a T.
        /// </summary>
        public T To<T>() where T : class
        {
	        return Payload switch
	        {
				System.Text.Json.JsonElement _ => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Payload.ToString()),
				Newtonsoft.Json.Linq.JObject _ => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Payload.ToString()),
				_ => Payload as T
			};
        }
    }
}
