using System.Threading.Tasks;
using EvroBex.Contracts.Models.SystemInfo;

namespace EvroBex.Svc.Services;

public interface ISystemInformationService
{
    Task<SystemInformation> GetSystemInformation();
}
