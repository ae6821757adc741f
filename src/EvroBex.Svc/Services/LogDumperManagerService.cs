namespace EvroBex.Svc.Services
{
    // Registered by HostedService; nothing calls it
    public class LogDumperManagerService : ILogDumperManagerService
    {
    }
}
