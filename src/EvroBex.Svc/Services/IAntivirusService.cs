using System.Threading.Tasks;
using EvroBex.Contracts.Models.SystemInfo;

namespace EvroBex.Svc.Services;

public interface IAntivirusService
{
    Task<Antivirus[]> GetInstalledAntiviruses();
}
