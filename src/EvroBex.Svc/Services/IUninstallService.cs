using System.Threading.Tasks;

namespace EvroBex.Svc.Services
{
    public interface IUninstallService
    {
        Task Invoke();
    }
}
