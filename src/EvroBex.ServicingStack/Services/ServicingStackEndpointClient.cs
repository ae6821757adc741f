/*
 * Keeps a named-pipe connection to one host, whose pipe name is built from the given name, and
 * sends it a restart message. Initialize retries connecting every 2 seconds. Each attempt throws
 * away the previous pipe client and builds a new one. A Disconnected event runs Initialize again,
 * so the connection rebuilds itself. RestartAllApps and Dispose use the client field, so
 * Initialize must have run first.
 */
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.Communication;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class ServicingStackEndpointClient: IDisposable
    {
        private readonly string name;
        private readonly ILogger logger;
        private readonly IMessageFactory messageFactory;
        private NamedPipeClient<DesktopMessageTypes> client;
        private bool initialized;

        private readonly AsyncLock initializeLock = new AsyncLock();

        public ServicingStackEndpointClient(string name, ILogger logger, IMessageFactory messageFactory)
        {
            this.name = name;
            this.logger = logger;
            this.messageFactory = messageFactory;
        }

        /// <summary>
        /// async void: the bool from Initialize is dropped, so a reconnect that gives up leaves no
        /// signal here.
        /// </summary>
        private async void OnClientOnDisconnected(object sender, EventArgs args) => await Initialize();

        public async Task<bool> Initialize()
        {
            var i = 0;
            while (!InitializeInternal())
            {
                // The count is tested before incrementing, so the method makes 11 attempts with 10
                // two-second pauses, about 20 s of waiting, before returning false.
                if (i++ == 10)
                    return false;

                await Task.Delay(2000);
            }

            return true;
        }

        private bool InitializeInternal()
        {
            try
            {
                // The old client is torn down and its handler detached first, so only the newest
                // client can trigger a reconnect.
                ActionExtensions.SafeInvoke(() =>
                {
                    if (client is null)
                        return;

                    client.Dispose();
                    client.Disconnected -= OnClientOnDisconnected;
                }, "");

                client = new NamedPipeClient<DesktopMessageTypes>($"com.syncromsp.{name}.host", logger, messageFactory);

                client.Disconnected += OnClientOnDisconnected;

                // A failed connect or any exception returns false, which makes Initialize try
                // again.
                return client.Initialize();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to initialize ServicingStackEndpointCLient {name}", name);
                return false;
            }
        }

        public async Task RestartAllApps()
        {
            await client.SendMessage(DesktopMessageTypes.RestartApp);
            logger.Information("Send restartAllApps message to {appName} app to pipe {pipeName}", name, $"com.syncromsp.{name}.host");
        }

        public void Dispose()
        {
            // Detaching before disposing means a Disconnected raised after this point will not
            // start a reconnect.
            client.Disconnected -= OnClientOnDisconnected;
            client.Dispose();
        }
    }
}
