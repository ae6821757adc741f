/*
 * Contract for starting the background update lookup loop.
 */
using System.Threading.Tasks;

namespace EvroBex.ServicingStack.Services
{
    public interface IUpdateLookupService
    {
        Task Start();
    }
}
