/*
 * Exposes macOS full-disk-access and screen-recording permission checks and requests as async
 * calls, passing full-disk work to the injected full-disk permissions object and screen work to
 * the UI manager service.
 */
using System.Threading.Tasks;
using EvroBex.Core.Services;
namespace EvroBex.Svc.Services
{
    public class MacosPermissionsService:IMacosPermissionsService
    {
        private readonly IUiManagerServiceBase _uiManagerService;
        private readonly IFullDiskPermissions _fullDiskPermissions;

        public MacosPermissionsService(IUiManagerServiceBase uiManagerService, IFullDiskPermissions fullDiskPermissions)
        {
            _uiManagerService = uiManagerService;
            _fullDiskPermissions = fullDiskPermissions;
        }
        public Task<bool> IsFullDiskAccessGranted()
        {
            // The full-disk check is synchronous, so its result is wrapped in an already completed
            // task.
            return Task.FromResult(_fullDiskPermissions.IsFullDiskAccessGranted());
        }

        public async Task RequestFullDiskPermissions()
        {
             await _fullDiskPermissions.RequestFullDiskPermissions();
        }

        public Task<bool> IsScreenRecordingGranted()
        {
            return _uiManagerService.CanRecordScreen();
        }

        public Task RequestScreenPermissions()
        {
            // Requesting screen permission is done by asking the UI manager for a screenshot, and
            // its task is returned unawaited.
            return _uiManagerService.RequestScreenshot();
        }
    }
}
