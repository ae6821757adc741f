/*
 * Declares asynchronous operations that restrict access to a directory at three levels, each with
 * an optional recursive overload, and each returning a CSharpFunctionalExtensions Result that
 * callers check for success or failure.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace EvroBex.Core.Platform
{
    public interface IFileSecurity
    {
        Task<Result> TryMakeDirectoryPrivate(string path);
        Task<Result> TryMakeDirectoryPrivate(string path, bool recursive);
        Task<Result> TryMakeDirectoryWriteProtected(string path);
        Task<Result> TryMakeDirectoryWriteProtected(string path, bool recursive);
        Task<Result> TryMakeDirectoryReadOnlyForAuthenticatedUsers(string path);
        Task<Result> TryMakeDirectoryReadOnlyForAuthenticatedUsers(string path, bool recursive);
    }
}
