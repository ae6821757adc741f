using System.Threading.Tasks;
using EvroBex.Contracts.Models.NativeInfo;

namespace EvroBex.Svc.Services;

public interface IMacosNativeInfoService
{
    Task<MacosNativeSystemInformation?> GetNativeInfo(bool reload = false);

    Task<OsArchitecture> GetOsArchitecture();
}
