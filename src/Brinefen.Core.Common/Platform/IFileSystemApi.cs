/*
 * Exposes a single operation that creates a directory at a given path.
 */
namespace Brinefen.Core.Common.Platform;

public interface IFileSystemApi
{
    void CreateDirectory(string directoryPath);
}
