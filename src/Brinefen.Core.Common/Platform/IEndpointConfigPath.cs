/*
 * Supplies one full file path through GetFullFilePath.
 */
namespace Brinefen.Core.Common.Platform;

public interface IEndpointConfigPath
{
    string GetFullFilePath();
}
