/*
 * Sets ownership and permission modes on macOS paths through IMacFileSystemApi at three levels:
 * private to the owner, readable by others, and writable only by the owner. Each public Try method
 * wraps the work in Result.Try, so an exception from the underlying calls comes back as a failed
 * Result rather than being thrown. Every level first makes root the owner and then applies a chmod
 * symbolic mode, optionally to everything below the path.
 */
using CSharpFunctionalExtensions;
using Brinefen.Core.Common.Platform;

namespace EvroBex.Core.Platform;

public class FileSecurityMac(IMacFileSystemApi fileSystemApi) : IFileSecurity
{
    /// <summary>
    /// Owner gains read and write; group and others lose all access.
    /// </summary>
    private const string PermissionsForPrivate = "u+rw,go-rwx";

    /// <summary>
    /// Owner gains read and write; group and others get exactly read, plus execute where X applies,
    /// which in chmod means directories and files already executable by someone, so folders stay
    /// listable.
    /// </summary>
    private const string PermissionsForReadOnlyForAuthenticatedUsers = "u+rw,go=rX";

    /// <summary>
    /// Owner gets full access; group and others get read and execute but no write.
    /// </summary>
    private const string PermissionsForWriteProtected = "u=rwx,go=rx";

    private readonly IMacFileSystemApi _fileSystemApi = fileSystemApi;

    /// <summary>
    /// The overloads without a recursive flag change only the path itself, not its contents.
    /// </summary>
    public async Task<Result> TryMakeDirectoryPrivate(
        string path)
    {
        return await TryMakeDirectoryPrivate(path, false);
    }

    public async Task<Result> TryMakeDirectoryPrivate(
        string path,
        bool recursive)
    {
        return await Result.Try(
            async () => await MakeDirectoryPrivate(path, recursive)
        );
    }

    public async Task<Result> TryMakeDirectoryReadOnlyForAuthenticatedUsers(
        string path)
    {
        return await TryMakeDirectoryReadOnlyForAuthenticatedUsers(path, false);
    }

    public async Task<Result> TryMakeDirectoryReadOnlyForAuthenticatedUsers(
        string path,
        bool recursive)
    {
        return await Result.Try(
            async () => await MakeDirectoryReadOnlyForAuthenticatedUsers(path, recursive)
        );
    }

    public async Task<Result> TryMakeDirectoryWriteProtected(
        string path)
    {
        return await TryMakeDirectoryWriteProtected(path, false);
    }

    public async Task<Result> TryMakeDirectoryWriteProtected(
        string path,
        bool recursive)
    {
        return await Result.Try(
            async () => await MakeDirectoryWriteProtected(path, recursive)
        );
    }

    private async Task<Result> MakeDirectoryPrivate(
        string path,
        bool recursive)
    {
        return await SetAccessRights(path, PermissionsForPrivate, recursive);
    }

    private async Task<Result> MakeDirectoryReadOnlyForAuthenticatedUsers(
        string path,
        bool recursive)
    {
        return await SetAccessRights(path, PermissionsForReadOnlyForAuthenticatedUsers, recursive);
    }

    private async Task<Result> MakeDirectoryWriteProtected(
        string path,
        bool recursive)
    {
        return await SetAccessRights(path, PermissionsForWriteProtected, recursive);
    }


    private async Task<Result> SetAccessRights(
        string path,
        string permissions,
        bool recursive)
    {
        // Owner is changed before the mode, so the owner bits of the mode then apply to root; if
        // the owner change throws, the mode is left as it was.
        await _fileSystemApi.SetPathOwnerAsync(path, "root", recursive);
        await _fileSystemApi.SetPathAccessRightsAsync(path, permissions, recursive);

        // Success is returned once both awaits finish; failures surface only as exceptions, which
        // Result.Try in the callers turns into a failed Result.
        return Result.Success();
    }
}
