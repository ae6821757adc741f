namespace EvroBex.Svc.Services.Splashtop;

public class SplashtopInstallerService : ISplashtopInstallerService
{
}
