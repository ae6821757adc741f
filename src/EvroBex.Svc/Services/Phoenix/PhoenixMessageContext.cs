/*
 * Gives a subscribed consumer its incoming envelope and ways to answer it. Respond stores one
 * response in a field, and SendDeferred sends it after the consumer finishes; the last Respond
 * call wins. RespondAsync sends at once through the channel. A response built from a message alone
 * reuses the incoming topic, event and ref, so it is matched as a reply. A named response keeps
 * the topic, uses the name as its event and has a null ref, so the channel assigns it a new Guid.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Svc.Services.Phoenix;
using SystemTextJson = System.Text.Json.JsonSerializer;

namespace EvroBex.Svc.Services.Phoenix
{
	internal class PhoenixMessageContext : IConsumeContext
	{
		private readonly PhoenixChannel _channel;

		private readonly PhoenixEnvelope _envelope;

		private PhoenixEnvelope _response;

		public string Topic => _envelope.Topic;

		public PhoenixMessageContext(PhoenixChannel channel, PhoenixEnvelope envelope)
		{
			_channel = channel;
			_envelope = envelope;
		}

		public void Respond(string name)
		{
			Defer(MakeResponse(name, null));
		}

		public void Respond<T>(T message) where T : class
		{
			Defer(MakeResponse(message));
		}

		public void Respond<T>(string name, T body) where T : class
		{
			Defer(MakeResponse(name, body));
		}

		public Task RespondAsync(string name)
		{
			return _channel.Send(MakeResponse(name, null));
		}

		public Task RespondAsync<T>(T message) where T : class
		{
			return _channel.Send(MakeResponse(message));
		}

		public Task RespondAsync<T>(string name, T body) where T : class
		{
			return _channel.Send(MakeResponse(name, body));
		}

		private void Defer(PhoenixEnvelope response)
		{
			_response = response;
		}

		internal Task SendDeferred()
		{
			// With no deferred response, nothing is sent and a completed task is returned.
			return _response == null ? Task.CompletedTask : _channel.Send(_response);
		}

		private PhoenixEnvelope MakeResponse(object message)
		{
			return Phoenix.MakeEnvelope(_envelope.Topic, _envelope.Event, _envelope.Ref, message);
		}

		private PhoenixEnvelope MakeResponse(string name, object message)
		{
			return Phoenix.MakeEnvelope(_envelope.Topic, name, null, message);
		}
	}

	/// <summary>
	/// Converts the payload once, at construction, with the same rules as PhoenixEnvelope.To, and
	/// exposes the incoming ref.
	/// </summary>
	internal class PhoenixMessageContext<T> : PhoenixMessageContext, IConsumeContext<T>, IConsumeContext where T : class
	{
		public T Message { get; }
        
		public string Ref { get; }
        
		public PhoenixMessageContext(PhoenixChannel channel, PhoenixEnvelope envelope) : base(channel, envelope)
		{
			Message = (envelope.Payload switch
			{
				System.Text.Json.JsonElement _ => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(envelope.Payload.ToString()), 
				Newtonsoft.Json.Linq.JObject _ => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(envelope.Payload.ToString()), 
				_ => envelope.Payload as T
			});
			Ref = envelope.Ref;
		}
	}
}
