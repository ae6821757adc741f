namespace EvroBex.Svc.Services.PingChecker;

public interface IPing : IDisposable
{
    delegate IPing Factory();

    Task<bool> SendPingAsync(string hostNameOrAddress, int timeout);
}
