namespace EvroBex.Svc.Services.Splashtop;

public interface ISplashtopPermissionsService
{
    Task<bool?> IsSplashtopHasPermissions();

    Task SendPermissionsToBackendIfNeeded(bool force = false);
}
