using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Svc.Services.Phoenix;
using EvroBex.Svc.Services.Scripting;

namespace EvroBex.Svc.Services
{
    /// <summary>
    /// The server's command channel: a Phoenix channel on FreebirdUrl joined to the topic "device:{device uuid}". An event is
    /// handed to the consumer registered under the event's name (ConsumerRegistrationAttribute), its result is the reply
    /// </summary>
    public class RealtimeChannel
    {
        private const string MacosBashScriptExecution = "MacosBashScriptExecution";
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(15);

        private readonly IConsumerResolver _consumerResolver;
        private readonly IDeviceConfig _deviceConfig;
        private readonly IEndpointConfig _endpointConfig;
        private readonly ILogger _logger;
        private PhoenixChannel _channel;
        private int _reconnecting;

        public RealtimeChannel(ILogger logger, IConsumerResolver consumerResolver, IDeviceConfig deviceConfig, IEndpointConfig endpointConfig)
        {
            _logger = logger;
            _consumerResolver = consumerResolver;
            _deviceConfig = deviceConfig;
            _endpointConfig = endpointConfig;
        }

        /// <summary>
        /// Connects once; when that fails it goes on trying in the background, so that start-up is not held
        /// </summary>
        public async Task Initialize()
        {
            if (!await Connect())
            {
                OnDisconnected();
            }
        }

        private async Task<bool> Connect()
        {
            try
            {
                var topic = $"device:{_deviceConfig.DeviceUuid}";
                _channel = new PhoenixChannel(c => c.Connect(_endpointConfig.FreebirdUrl)
                    .Subscribe<ScriptExecutionArgs>(MacosBashScriptExecution, Consume<ScriptExecutionArgs, ScriptExecutionResult>(MacosBashScriptExecution))
                    .Disconnected(OnDisconnected)
                    .Join(topic), _logger);

                var joinHandler = (await _channel.Start())?.FirstOrDefault();
                var reply = joinHandler == null ? null : (await joinHandler.WaitReply()).To<JObject>();
                if (reply?.Value<string>("status") != "ok")
                {
                    _logger.Warning("Failed to join realtime channel {topic} at {url}: {reply}", topic, _endpointConfig.FreebirdUrl, reply);
                    new Action(() => _channel?.Dispose()).SafeInvoke();
                    _channel = null;
                    return false;
                }

                _logger.Information("Realtime channel joined {topic}", topic);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to connect realtime channel {url}", _endpointConfig.FreebirdUrl);
                new Action(() => _channel?.Dispose()).SafeInvoke();
                _channel = null;
                return false;
            }
        }

        private async void OnDisconnected()
        {
            if (Interlocked.Exchange(ref _reconnecting, 1) == 1)
            {
                return;
            }

            try
            {
                new Action(() => _channel?.Dispose()).SafeInvoke();
                _channel = null;
                do
                {
                    _logger.Information("Realtime channel reconnects in {delay}", ReconnectDelay);
                    await Task.Delay(ReconnectDelay);
                } while (!await Connect());
            }
            finally
            {
                _reconnecting = 0;
            }
        }

        private Func<IConsumeContext<TMessage>, Task> Consume<TMessage, TResult>(string key)
            where TMessage : class, new()
            where TResult : class, new()
        {
            // not awaited by the channel: a script may run for minutes, and the channel's receive loop (heartbeat replies too) waits for its handlers
            return context =>
            {
                Task.Run(async () =>
                {
                    try
                    {
                        _logger.Information("Realtime event {event} {@message}", key, context.Message);
                        var consumer = _consumerResolver.ResolveResultConsumer<TMessage, TResult>(key);
                        if (consumer == null)
                        {
                            _logger.Warning("No consumer for realtime event {event}", key);
                            return;
                        }

                        var result = await consumer.Consume(context.Message);
                        await context.RespondAsync(result);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to handle realtime event {event}", key);
                    }
                });
                return Task.CompletedTask;
            };
        }
    }
}
