/*
 * Hosts a named pipe server whose name comes from the options type, and raises RestartAppRequested
 * for incoming restart messages. Initialize must be called once first: it builds the server
 * through the factory, subscribes to its events, then retries every five seconds until the server
 * starts. After a client disconnects, the same server is restarted with the same retry loop.
 * Message handling logs any exception rather than letting it escape.
 */
using System;
using System.Threading.Tasks;
using EvroBex.Contracts.Desktop.Messages;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using EvroBex.Tools;
using Serilog;

namespace EvroBex.Host.Services
{
    public class EndpointService
    {
        private readonly ILogger logger;
        private readonly string pipeName;
        private NamedPipeServer<DesktopMessageTypes> server;
        private readonly NamedPipeServer<DesktopMessageTypes>.Factory pipeServerFactory;

        public EndpointService(Options options, ILogger logger,
            NamedPipeServer<DesktopMessageTypes>.Factory pipeServerFactory)
        {
            this.logger = logger;
            this.pipeServerFactory = pipeServerFactory;
            // For example, a type whose text is "Agent" gives the pipe name
            // "com.callator.host.agent".
            pipeName = "com.callator.host." + options.Type.ToString().ToLower();
        }

        public async Task Initialize()
        {
            // A second call throws rather than building another server and subscribing the
            // handlers twice.
            if (server != null)
                throw new BrinefenException($"Already initialized");

            server = pipeServerFactory(pipeName);
            server.MessageReceived += ServerOnMessageReceived;
            server.Disconnected += ServerOnDisconnected;

            // Awaiting callers do not resume until Initialize returns true.
            while (!server.Initialize())
                await Task.Delay(TimeSpan.FromSeconds(5));

            logger.Information("Host pipe {pipeName} endpoint Initialized", pipeName);
        }
        
        public event EventHandler<RestartHostAppMessage> RestartAppRequested;
        private void RestartHostApp(RestartHostAppMessage restartHostAppMessage)
        {
            logger.Information("Restart app {AppName} detected", restartHostAppMessage.AppName);
            RestartAppRequested?.Invoke(this, restartHostAppMessage);
        }
        
        /// <summary>
        /// As an async void event handler, the retry loop keeps running after the code that raised
        /// Disconnected has returned.
        /// </summary>
        private async void ServerOnDisconnected(object sender, EventArgs e)
        {
            logger.Verbose("client disconnected. going to reinitialize");
            while (!server.Initialize())
                await Task.Delay(TimeSpan.FromSeconds(5));
            logger.Information("Host pipe endpoint reinitialized");
        }

        private void ServerOnMessageReceived(object sender, MessageBase<DesktopMessageTypes> message)
        {
            try
            {
                // Only RestartHostApp is acted on; any other type is logged and dropped.
                if (message.Type == DesktopMessageTypes.RestartHostApp)
                    RestartHostApp(message.To<RestartHostAppMessage>());
                else
                    logger.Warning("Got unknown message into pipe server {pipeName} of type {Type}", pipeName, message.Type);
            }
            catch (Exception e)
            {
                // The @ prefix makes Serilog log the message's properties, not just its ToString
                // text.
                logger.Error(e, "Failed to process message {@Message}", message);
            }
        }
    }
}
