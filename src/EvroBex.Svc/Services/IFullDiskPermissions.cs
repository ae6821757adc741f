using System.Threading.Tasks;

namespace EvroBex.Svc.Services;

public interface IFullDiskPermissions
{
    bool IsFullDiskAccessGranted();
    Task RequestFullDiskPermissions();
}
