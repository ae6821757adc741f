/*
 * Adds async owner and access-mode changes to directory creation, each optionally recursive.
 */
namespace Brinefen.Core.Common.Platform;

public interface IMacFileSystemApi : IFileSystemApi
{
    Task SetPathAccessRightsAsync(
        string path,
        string mode,
        bool recursive = false);

    Task SetPathOwnerAsync(
        string path,
        string owner,
        bool recursive = false);
}
