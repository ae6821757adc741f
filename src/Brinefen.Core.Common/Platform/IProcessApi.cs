/*
 * Runs a command and returns its output, optionally in a working directory or as another user.
 */
namespace Brinefen.Core.Common.Platform;

public interface IProcessApi
{
    Task<string> CreateProcessAndGetOutputAsync(
        string cmd,
        string workingDir = null,
        string asUser = null,
        bool useShellExecute = false);
}
