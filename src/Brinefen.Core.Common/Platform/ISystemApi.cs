/*
 * Lists users and resolves the home directory of a named user.
 */
namespace Brinefen.Core.Common.Platform;

public interface ISystemApi
{
    Task<UserInfo[]> GetUsersAsync();

    Task<string> GetUserHomeDirectoryAsync(string user);
}
