/*
 * Declares checks for full disk access and for screen recording, a request for screen permissions,
 * and a Factory delegate that creates instances on demand.
 */
using System.Threading.Tasks;

namespace EvroBex.Core.Services
{
    public interface IMacosPermissionsService
    {
        public delegate IMacosPermissionsService Factory();

        Task<bool> IsFullDiskAccessGranted();
        Task<bool> IsScreenRecordingGranted();
        Task RequestScreenPermissions();
    }
}
