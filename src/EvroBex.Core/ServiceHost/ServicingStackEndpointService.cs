/*
 * Opens a named-pipe server for one host and maps incoming messages to actions on the hosted
 * applications. A TriggerUpdate message restarts every app through ApplicationsService; other
 * message types are only logged. When the pipe disconnects, the handler keeps re-initializing the
 * server once per second until it succeeds. Start subscribes to the server events before
 * initializing, and Stop unsubscribes before disposing.
 */
using System;
using System.Threading.Tasks;

using Serilog;

using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.Communication;
using EvroBex.Core.Tools;

namespace EvroBex.Core.ServiceHost
{
  public class ServicingStackEndpointService
  {
    private readonly string hostName;
    private readonly ILogger logger;
    private readonly ApplicationsService applicationsService;
    private readonly NamedPipeServer<DesktopMessageTypes> server;
    private readonly string pipeServerName;

    public ServicingStackEndpointService(string hostName, ILogger logger, NamedPipeServer<DesktopMessageTypes>.Factory pipeServerFactory, ApplicationsService applicationsService)
    {
      this.logger = logger;
      this.hostName = hostName;
      this.applicationsService = applicationsService;
      // The pipe name is built from the host name, so each host gets its own endpoint.
      this.pipeServerName = "com.callator." + hostName + ".host";
      this.server = pipeServerFactory(pipeServerName);
      logger.Information("Creating ServicingStackEndpointService with name {name}", pipeServerName);
    }

    /// <summary>
    /// This constructor builds the pipe server directly from its dependencies instead of receiving
    /// a factory.
    /// </summary>
    public ServicingStackEndpointService(string hostName, ILogger logger, IMessageFactory messageFactory, ApplicationsService applicationsService, IFileSystemTools fileSystemTools, IProcessTools processTools)
      : this(hostName, logger, name => new NamedPipeServer<DesktopMessageTypes>(name, logger, messageFactory, fileSystemTools, processTools), applicationsService)
    {
    }

    public void Start()
    {
      this.server.MessageReceived += ServerOnMessageReceived;
      this.server.Disconnected += ServerOnDisconnected;
      this.server.Initialize();

      logger.Information("Initialized ServicingStackEndpointService with name {name}", pipeServerName);
    }

    public void Stop()
    {
      this.server.MessageReceived -= ServerOnMessageReceived;
      this.server.Disconnected -= ServerOnDisconnected;
      this.server.Dispose();
    }

    private async void ServerOnDisconnected(object sender, EventArgs e)
    {
      logger.Information("ServicingStackEndpointService disconnected. Going to reconnect...");

      // Initialize is retried every second with no limit, and each await frees the event thread.
      // Stop removes this handler, so later disconnects do not start a new retry loop.
      while (!server.Initialize())
      {
        await Task.Delay(TimeSpan.FromSeconds(1));
      }
     
      logger.Information("ServicingStackEndpointService successfully reconnected");
    }

    private void ServerOnMessageReceived(object sender, MessageBase<DesktopMessageTypes> e)
    {
      try
      {
        if (e.Type == DesktopMessageTypes.TriggerUpdate)
        {
          // Restarts run synchronously on the message event, so each app's stop and its
          // ready-marker wait happen before this handler returns.
          RestartHostApps();
        }
        else
        {
          logger.Warning("Got unknown message into pipe server com.callator.{hostName} of type {type}", hostName, e.Type);
        }
      }
      catch (Exception exception)
      {
        logger.Error(exception, "Failed to process message {@message}", e);
      }
    }

    private void RestartHostApps()
    {
      applicationsService.RestartAllApps();
    }

    /// <summary>
    /// Lets containers create an endpoint from only a host name, with the remaining dependencies
    /// supplied by the factory.
    /// </summary>
    public delegate ServicingStackEndpointService Factory(string hostName);
  }
}
