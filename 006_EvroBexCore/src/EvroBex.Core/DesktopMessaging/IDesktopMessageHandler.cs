namespace EvroBex.Core.DesktopMessaging;

public interface IDesktopMessageHandler
{
    DesktopMessageTypes[] MessageTypes { get; }

    Task Invoke(
        IConnection<DesktopMessageTypes> connection,
        MessageBase<DesktopMessageTypes> message);
}
