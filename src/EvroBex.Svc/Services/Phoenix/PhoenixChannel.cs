/*
 * Runs a client for a Phoenix-style channel over a ClientWebSocket. A fluent Configurator collects
 * the endpoint, query parameters, channels to join and per-event handlers, and the constructor
 * applies and validates it. Start connects, starts a receive loop and a heartbeat loop, and joins
 * each channel in turn. Every outgoing envelope gets a reply handler keyed by its ref. The receive
 * loop resolves a matching reply handler first and otherwise dispatches to event handlers. Any
 * send failure, receive failure, close frame or missed heartbeat goes through OnDisconnected,
 * which fires the configured callback and disposes the channel at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Core.Tools;
using EvroBex.Tools;
using SystemTextJson = System.Text.Json.JsonSerializer;

namespace EvroBex.Svc.Services.Phoenix
{
	internal class PhoenixChannel : IDisposable
	{
		private delegate Task MessageHandler(PhoenixEnvelope msg);

		/// <summary>
		/// Implements both configurator interfaces: Connect returns the connect-stage interface so
		/// that With can add query parameters, and the other methods return the channel-stage
		/// interface.
		/// </summary>
		private class Configurator : IPhoenixChannelConfigurator, IPhoenixChannelConnectConfigurator
		{
			private readonly PhoenixChannel _channel;

			public Action OnDisconnected;

			public Func<PhoenixEnvelope, Task> ReplyRaw;

			public List<KeyValuePair<string, string>> Params { get; } = new List<KeyValuePair<string, string>>();

			public List<string> Channels { get; } = new List<string>();

			/// <summary>
			/// Maps each event name to its handlers in registration order. Subscribing the same
			/// event twice adds a second handler rather than replacing the first.
			/// </summary>
			public Dictionary<string, List<MessageHandler>> Handlers { get; } = new Dictionary<string, List<MessageHandler>>();

			public Configurator(PhoenixChannel channel)
			{
				_channel = channel;
			}

			public string Uri { get; private set; }

			public IPhoenixChannelConfigurator Disconnected(Action action)
			{
				OnDisconnected = action;
				return this;
			}

			public IPhoenixChannelConnectConfigurator Connect(string uri)
			{
				Uri = uri;
				return this;
			}

			public IPhoenixChannelConnectConfigurator With(string key, string value)
			{
				Params.Add(new KeyValuePair<string, string>(key, value));
				return this;
			}

			public IPhoenixChannelConfigurator Join(string channel)
			{
				Channels.Add(channel);
				return this;
			}

			public IPhoenixChannelConfigurator Subscribe(string @event, Func<IConsumeContext, Task> consumer)
			{
				AddHandler(@event, MakeSubscriber(consumer));
				return this;
			}

			public IPhoenixChannelConfigurator Subscribe<T>(string @event, Func<IConsumeContext<T>, Task> consumer) where T : class
			{
				AddHandler(@event, MakeSubscriber(consumer));
				return this;
			}

			private void AddHandler(string @event, MessageHandler handler)
			{
				if (!Handlers.TryGetValue(@event, out var value))
				{
					Handlers.Add(@event, value = new List<MessageHandler>());
				}
				value.Add(handler);
			}

			/// <summary>
			/// Stores the function in ReplyRaw. Only this last call's function is kept.
			/// </summary>
			public IPhoenixChannelConfigurator AfterJoin(Func<PhoenixEnvelope, Task> func)
			{
				ReplyRaw = func;
				return this;
			}

			/// <summary>
			/// Each incoming envelope gets a fresh context. A response deferred with Respond during
			/// the consumer is sent only after the consumer's task completes.
			/// </summary>
			private MessageHandler MakeSubscriber(Func<IConsumeContext, Task> consumer)
			{
				return async (PhoenixEnvelope envelope) =>
				{
					var context = new PhoenixMessageContext(_channel, envelope);
					await consumer(context);
					await context.SendDeferred();
				};
			}

			private MessageHandler MakeSubscriber<T>(Func<IConsumeContext<T>, Task> consumer) where T : class
			{
				return async (PhoenixEnvelope envelope) =>
				{
					var context = new PhoenixMessageContext<T>(_channel, envelope);
					await consumer(context);
					await context.SendDeferred();
				};
			}
		}

		private readonly CancellationTokenSource _mainCts = new CancellationTokenSource();

		private readonly ConcurrentDictionary<string, IPhoenixReplyHandler> _replyHandlers = new ConcurrentDictionary<string, IPhoenixReplyHandler>();

		private readonly Serilog.ILogger _logger;

		private readonly Uri _uri;

		private readonly ClientWebSocket _socket;

		private readonly Configurator _configurator;

		private bool _onDisconnectedRaised;

		/// <summary>
		/// configure runs at once against the configurator. It must set a Uri and at least one
		/// channel, or construction throws before any socket is created.
		/// </summary>
		public PhoenixChannel(Action<IPhoenixChannelConfigurator> configure, ILogger logger)
		{
			if (configure == null)
			{
				throw new ArgumentNullException("configure");
			}
			_logger = logger;
			_configurator = new Configurator(this);
			configure(_configurator);
			if (_configurator.Uri == null)
			{
				throw new InvalidOperationException("No endpoint address is defined");
			}
			if (_configurator.Channels.Count <= 0)
			{
				throw new InvalidOperationException("No channels were defined");
			}
			_uri = new Uri(MakeEndpointUri());
			_socket = new ClientWebSocket
			{
				Options = { KeepAliveInterval = TimeSpan.FromSeconds(5.0) }
			};
		}

		/// <summary>
		/// Cancelling first stops the heartbeat delay and any pending ReceiveAsync, and it also
		/// makes OnDisconnected do nothing from then on.
		/// </summary>
		public void Dispose()
		{
			_mainCts.Cancel();
			_socket.Dispose();
		}

		/// <summary>
		/// Connect uses no cancellation token. Both loops are started without being awaited. Joins
		/// run one after another, and the returned handlers let the caller wait for each join
		/// reply. Any exception, including a failed join, makes the method return null.
		/// </summary>
		public async Task<IEnumerable<IPhoenixReplyHandler>> Start()
		{
			try
			{
				Log.Logger.Debug("Connecting...");
				await _socket.ConnectAsync(_uri, default(CancellationToken));
				Log.Logger.Information("Connected");
				Task.Run(MainLoop);
				Task.Run(() => HeartbeatLoop(_mainCts.Token), _mainCts.Token);
				List<IPhoenixReplyHandler> joinReplyHandlers = new List<IPhoenixReplyHandler>();
				foreach (string channel in _configurator.Channels)
				{
					joinReplyHandlers.Add(await Join(channel));
				}
				return joinReplyHandlers;
			}
			catch (Exception ex)
			{
				Log.Logger.Warning("PhoenixChannel {channelName} connection failed:{message}", _configurator.Uri, ex.Message);
				return null;
			}
		}

		public async Task Stop()
		{
			Log.Logger.Debug("Disconnecting...");
			await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default(CancellationToken));
			Log.Logger.Information("Disconnected");
		}

		private async Task<IPhoenixReplyHandler> Join(string channelName)
		{
			Log.Logger.Debug("Joining {channel}...", channelName);
			PhoenixReplyHandler result = await Send(Phoenix.MakeEnvelope(channelName, Phoenix.Join));
			Log.Logger.Debug("Join request sent");
			return result;
		}

		/// <summary>
		/// A missing ref is filled with a new Guid before serialising, so the reply can be matched.
		/// The handler is registered before the socket send, so a fast reply still finds it.
		/// </summary>
		internal async Task<PhoenixReplyHandler> Send(PhoenixEnvelope envelope, CancellationToken ct = default(CancellationToken))
		{
			try
			{
				if (string.IsNullOrEmpty(envelope.Ref))
				{
					envelope.Ref = Guid.NewGuid().ToString();
				}
				string json = Phoenix.Serialize(envelope);
				byte[] encoded = Encoding.UTF8.GetBytes(json);
				PhoenixReplyHandler replyHandler = new PhoenixReplyHandler(envelope.Ref);
				_replyHandlers.TryAdd(envelope.Ref, replyHandler);
				// This removes the handler once waiting ends by reply, timeout or cancellation.
				// The key-value overload removes it only if this same handler is still stored
				// under the ref.
				_ = replyHandler.WaitReply(_mainCts.Token).ContinueWith(_ => _replyHandlers.TryRemove(new KeyValuePair<string, IPhoenixReplyHandler>(envelope.Ref, replyHandler)));
				await _socket.SendAsync(new ArraySegment<byte>(encoded), WebSocketMessageType.Text, endOfMessage: true, ct);
				return replyHandler;
			}
			catch (Exception ex)
			{
				OnDisconnected();
				Log.Logger.Warning(ex, "Failed to send message to websocket {url}", _uri);
				return null;
			}
		}

		/// <summary>
		/// Messages are assembled from frames into one buffer until EndOfMessage.
		/// </summary>
		private async Task MainLoop()
		{
			byte[] buffer = new byte[65536];
			while (_socket.State == WebSocketState.Open)
			{
				int count = 0;
				WebSocketReceiveResult result;
				do
				{
					// The buffer starts at 65536 bytes and doubles when full. For example, a 100
					// 000-byte message fills the first 65536 bytes, then the buffer grows to
					// 131072 and the rest is read after them.
					if (count == buffer.Length)
					{
						Array.Resize(ref buffer, buffer.Length * 2);
					}
					try
					{
						result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), _mainCts.Token);
					}
					catch (Exception ex) when (!_mainCts.IsCancellationRequested)
					{
						Log.Logger.Warning(ex, "Failed to receive from websocket {url}", _uri);
						OnDisconnected();
						return;
					}
					count += result.Count;
				}
				while (!result.EndOfMessage);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", _mainCts.Token);
					break;
				}
				try
				{
					PhoenixEnvelope msg = Phoenix.Deserialize(new ReadOnlySpan<byte>(buffer, 0, count));
					Log.Logger.Debug("MSG: {ref} {topic} {event} {payload}", msg.Ref, msg.Topic, msg.Event, msg.Payload);
					// Replies take priority: an envelope whose ref has a waiting handler is never
					// passed to the event handlers.
					if (_replyHandlers.TryRemove(msg.Ref ?? string.Empty, out var replyHandler))
					{
						replyHandler.Resolve(msg);
						continue;
					}
					if (_configurator.Handlers.TryGetValue(msg.Event, out var handlers))
					{
						// Handlers for one event are awaited one at a time. A handler exception
						// ends the rest of this message's handlers and is logged by the catch
						// below together with the raw message text.
						foreach (MessageHandler handler in handlers)
						{
							await handler(msg);
						}
						continue;
					}
					Log.Logger.Warning("No matching handlers for event {event}", msg.Event);
				}
				catch (Exception ex)
				{
					Log.Logger.Error(ex, "Error deserializing message: {msg}", Encoding.UTF8.GetString(new ReadOnlySpan<byte>(buffer, 0, count)));
				}
			}
			OnDisconnected();
			Log.Logger.Debug("Receive loop stopped");
		}

		/// <summary>
		/// Each round sends a heartbeat, waits up to the reply handler's timeout, and then sleeps
		/// 30 seconds.
		/// </summary>
		private async Task HeartbeatLoop(CancellationToken ct)
		{
			try
			{
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					PhoenixReplyHandler pendingMessage = await Send(new PhoenixEnvelope
					{
						Topic = "phoenix",
						Event = "heartbeat"
					}, ct);
					await pendingMessage.WaitReply(_mainCts.Token);
					_logger.Verbose("heartbeat success");
					await Task.Delay(TimeSpan.FromSeconds(30.0), ct);
				}
			}
			catch (TaskCanceledException)
			{
				_logger.Warning("Heartbeat loop canceled");
			}
			catch (Exception)
			{
				_logger.Warning("Heartbeat not received. Connection lost");
				OnDisconnected();
			}
		}

		/// <summary>
		/// The flag and the cancellation check make this run at most once, and never after Dispose.
		/// The callback runs before Dispose.
		/// </summary>
		private void OnDisconnected()
		{
			if (!_onDisconnectedRaised && !_mainCts.IsCancellationRequested)
			{
				_logger.Warning("Phoenix channel {channelName} has been disconnected. Is Disconnected raised: {raised}", _configurator.Uri, _onDisconnectedRaised);
				_onDisconnectedRaised = true;
				_configurator.OnDisconnected.SafeInvoke();
				((Action)Dispose).SafeInvoke();
			}
		}

		/// <summary>
		/// Query parameters are appended after "/websocket" and escaped. For example, the base "B"
		/// with ("k","a b") and ("v","1") gives "B/websocket?k=a%20b&amp;v=1".
		/// </summary>
		private string MakeEndpointUri()
		{
			StringBuilder uriBuilder = new StringBuilder(_configurator.Uri).Append("/websocket");
			char appender = '?';
			foreach (KeyValuePair<string, string> param in _configurator.Params)
			{
				uriBuilder.Append(appender).Append(Uri.EscapeDataString(param.Key)).Append('=')
					.Append(Uri.EscapeDataString(param.Value));
				appender = '&';
			}
			return uriBuilder.ToString();
		}
	}
}
