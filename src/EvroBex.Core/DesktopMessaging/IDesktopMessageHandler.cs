/*
 * Handles desktop messages over a named-pipe connection: MessageTypes lists accepted types, Invoke
 * processes one message.
 */
using EvroBex.Contracts.Desktop.Messages;
using Brinefen.Agent.IPC.NamedPipe;

namespace EvroBex.Core.DesktopMessaging;

public interface IDesktopMessageHandler
{
    DesktopMessageTypes[] MessageTypes { get; }

    Task Invoke(
        IConnection<DesktopMessageTypes> connection,
        MessageBase<DesktopMessageTypes> message);
}
