using Serilog;
using EvroBex.Contracts.Desktop.Models;

namespace EvroBex.UI.Services;

/// <summary>
///     The service's system state: asked for on every connection, then kept from its pushes
/// </summary>
public class SystemStateService : ISystemStateService
{
    private readonly ILogger logger;
    private readonly BrinefenMainServiceConnection connection;

    public SystemStateService(ILogger logger, BrinefenMainServiceConnection connection)
    {
        this.logger = logger;
        this.connection = connection;
    }

    public event EventHandler? StateChanged;

    public SystemState State { get; set; }

    public Task Initialize()
    {
        connection.SystemStateUpdated += (_, response) => SetState(response.State);
        connection.ConnectionStateChanged += async (_, _) =>
        {
            if (!connection.IsConnected)
            {
                return;
            }

            try
            {
                SetState((await connection.GetSystemState())?.State);
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed to get the system state");
            }
        };
        return Task.CompletedTask;
    }

    private void SetState(SystemState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
