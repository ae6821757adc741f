using System.Threading.Tasks;

namespace EvroBex.Svc.Services.ManagedApplication
{
    public interface IManagedApplicationService
    {
        Task InstallIfNotInstalled();
    }
}
