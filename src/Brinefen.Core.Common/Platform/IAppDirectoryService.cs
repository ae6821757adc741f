/*
 * Resolves the application folder and its certificate, log, settings and data paths.
 */
namespace Brinefen.Core.Common.Platform;

public interface IAppDirectoryService
{
    string GetAppFolderPath();

    string GetCertsPath();

    string GetLogsPath();

    string GetSettingsPath();

    string GetDataPath();
}
