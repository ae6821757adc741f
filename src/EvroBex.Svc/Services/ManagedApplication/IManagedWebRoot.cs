using System.Threading.Tasks;
using EvroBex.Contracts.Models.SystemInfo;

namespace EvroBex.Svc.Services.ManagedApplication
{
    public interface IManagedWebRoot : IManagedApplicationBase
    {
        Task<Antivirus> DetectInstalled();
    }
}
