/*
 * Answers the desktop UI's system state request with the current alerts and chat connection state.
 * The reply goes back over the same connection under the request's MessageId, so the UI can pair
 * it with the request.
 */
using System.Threading.Tasks;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;

namespace EvroBex.Svc.Services.SystemState;

public class SystemStateDesktopMessageHandler : IDesktopMessageHandler
{
    private readonly ISystemStateService systemState;

    public SystemStateDesktopMessageHandler(ISystemStateService systemStateService)
    {
        systemState = systemStateService;
    }

    public DesktopMessageTypes[] MessageTypes => new[] { DesktopMessageTypes.SystemStateRequest };

    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        await connection.SendMessageSafe(DesktopMessageTypes.SystemStateRequest, systemState.GetSystemState(), message.MessageId);
    }
}
