/*
 * Contract for servicing stack startup setup and for syncing the saved host version.
 */
using System.Threading.Tasks;

namespace EvroBex.ServicingStack.Services
{
    public interface IServicingStackInitializerService
    {
        Task Initialize();
        void EnsureServicingStackHostVersionSynchronize();
    }
}
