namespace EvroBex.Svc.Services.Splashtop;

/// <summary>
///     Registered by the service; nothing calls it yet
/// </summary>
public interface ISplashtopInstallerService
{
}
