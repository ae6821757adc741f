/*
 * Extends the settings path contract with the current username and ten read-only path strings for
 * roots, contents, storage, downloads, resources, logs and the uninstall script.
 */
namespace EvroBex.Contracts.Desktop
{
    public interface IEnvironment : ISettingsPathEnvironment
    {
        string Username { get; }

        string BrinefenMspRootPath { get; }

        string HostApplicationPath { get; }

        string ApplicationsRootPath { get; }

        string BrinefenMspContentsPath { get; }

        string AppsStorage { get; }

        string DownloadPath { get; }

        string ResourcesPath { get; }

        string LogsPath { get; }

        string UserLogsPath { get; }

        string UninstallScriptPath { get; }
    }
}
