/*
 * Locks down directories on macOS by giving them to root and then applying a symbolic chmod mode:
 * either private to the owner or readable by everyone. The public methods block on the async
 * file-system calls, so callers get a plain Result. Each public pair also offers a non-recursive
 * shortcut.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;

namespace Brinefen.Core.Common.Platform
{
    public class FileSecurityMac : IFileSecurity
    {
        private readonly IMacFileSystemApi _fileSystemApi;
        /// <summary>
        /// The owner gains read and write, while group and others lose all access.
        /// </summary>
        private const string PermissionsForPrivate = "u+rw,go-rwx";

        /// <summary>
        /// Group and others get read, plus execute only on directories or on files that are already
        /// executable, so they can list and enter folders.
        /// </summary>
        private const string PermissionsForReadOnlyForAuthenticatedUsers = "u+rw,go=rX";

        public FileSecurityMac(IMacFileSystemApi fileSystemApi) => _fileSystemApi = fileSystemApi;
        
        public Result TryMakeDirectoryPrivate(string path) => TryMakeDirectoryPrivate(path, false);

        public Result TryMakeDirectoryPrivate(string path, bool recursive)
        {
            return ResultExt.TryAsync(async () => await MakeDirectoryPrivate(path, recursive)).GetAwaiter().GetResult();
        }

        public Result TryMakeDirectoryReadOnlyForAuthenticatedUsers(string path) =>
            TryMakeDirectoryReadOnlyForAuthenticatedUsers(path, false);

        public Result TryMakeDirectoryReadOnlyForAuthenticatedUsers(string path, bool recursive)
        {
            return ResultExt.TryAsync(
                async () => await MakeDirectoryReadOnlyForAuthenticatedUsers(path, recursive)).GetAwaiter().GetResult();
        }

        private async Task<Result> MakeDirectoryPrivate(string path, bool recursive)
        {
            return await SetAccessRights(path, PermissionsForPrivate, recursive);
        }

        private async Task<Result> MakeDirectoryReadOnlyForAuthenticatedUsers(string path, bool recursive)
        {
            return await SetAccessRights(path, PermissionsForReadOnlyForAuthenticatedUsers, recursive);
        }

        private async Task<Result> SetAccessRights(string path, string permissions, bool recursive)
        {
            // Ownership changes before permissions, so the mode is applied to a path that root
            // already owns.
            await _fileSystemApi.SetPathOwnerAsync(path, "root", recursive);
            await _fileSystemApi.SetPathAccessRightsAsync(path, permissions, recursive);

            return Result.Ok();
        }
    }
}
