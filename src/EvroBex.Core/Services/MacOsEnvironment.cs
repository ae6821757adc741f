/*
 * Gives the fixed macOS install layout: the application bundle and the data folders for apps,
 * settings, downloads, resources and logs all sit under one folder in /Library/Application
 * Support. These paths are set once per instance, while Username reads the process's user name on
 * every access.
 */
using EvroBex.Contracts.Desktop;

namespace EvroBex.Core.Services;

public class MacOsEnvironment : IEnvironment, ISettingsPathEnvironment
{
    public string Username => Environment.UserName;
    public string UninstallScriptPath { get; } = @"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS/servicingstack/scripts/uninstall.sh";
    public string BrinefenMspRootPath { get; } = @"/Library/Application Support/BrinefenMSP";
    public string HostApplicationPath { get; } = @"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents/MacOS";

    public string ApplicationsRootPath { get; } = @"/Library/Application Support/BrinefenMSP/apps";

    public string BrinefenMspContentsPath { get; } = @"/Library/Application Support/BrinefenMSP/BrinefenMSP.app/Contents";
    public string AppsStorage { get; } = @"/Library/Application Support/BrinefenMSP/data/apps";
    public string SettingsPath { get; } = @"/Library/Application Support/BrinefenMSP/data/settings";
    public string DownloadPath { get; } = @"/Library/Application Support/BrinefenMSP/data/downloads";
    public string ResourcesPath { get; } = @"/Library/Application Support/BrinefenMSP/data/resources";
    public string LogsPath { get; } = @"/Library/Application Support/BrinefenMSP/data/logs";
    /// <summary>
    /// Plain string concatenation appends the absolute LogsPath to the Documents folder, so with
    /// Documents at /Users/a/Documents the result is /Users/a/Documents/Library/Application
    /// Support/BrinefenMSP/data/logs.
    /// </summary>
    public string UserLogsPath => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + LogsPath;
}
