/*
 * Exposes one call, ApplyPermissions, that applies permissions.
 */
namespace Brinefen.Core.Common.Platform;

public interface IPermissionsService
{
    void ApplyPermissions();
}
