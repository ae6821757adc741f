using System.Net.NetworkInformation;

namespace EvroBex.Svc.Services.PingChecker;

public class Ping : IPing
{
    private readonly System.Net.NetworkInformation.Ping ping = new();

    public async Task<bool> SendPingAsync(string hostNameOrAddress, int timeout)
    {
        var reply = await ping.SendPingAsync(hostNameOrAddress, timeout);
        return reply.Status == IPStatus.Success;
    }

    public void Dispose()
    {
        ping?.Dispose();
    }
}
