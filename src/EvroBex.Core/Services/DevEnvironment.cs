/*
 * Supplies fixed development locations, all under one shared working folder, for the environment
 * and settings-path contracts. Each path is passed through NormalizePath on every read, and
 * Username is a constant, so results never depend on who runs the process.
 */
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services;

public class DevEnvironment : IEnvironment, ISettingsPathEnvironment
{
    public string Username => "TestUser";

    public string ApplicationsRootPath => "/Users/Shared/brinefen-working-dir/app".NormalizePath();

    public string AppsStorage => "/Users/Shared/brinefen-working-dir/build-artifacts/latest".NormalizePath();

    public string SettingsPath => "/Users/Shared/brinefen-working-dir/app-config".NormalizePath();

    public string DownloadPath => "/Users/Shared/brinefen-working-dir/downloads".NormalizePath();

    public string ResourcesPath => "/Users/Shared/brinefen-working-dir/resources".NormalizePath();

    /// <summary>
    /// Root, host application and applications root all resolve to the same folder here.
    /// </summary>
    public string BrinefenMspRootPath => "/Users/Shared/brinefen-working-dir/app".NormalizePath();

    public string HostApplicationPath => "/Users/Shared/brinefen-working-dir/app".NormalizePath();

    public string BrinefenMspContentsPath => "/Users/Shared/brinefen-working-dir/contents".NormalizePath();
    public string LogsPath => "/Users/Shared/brinefen-working-dir/logs".NormalizePath();

    /// <summary>
    /// Logs are not split per user here; both log paths point to the same folder.
    /// </summary>
    public string UserLogsPath => LogsPath;

    public string UninstallScriptPath => "/Users/Shared/brinefen-working-dir/uninstall.sh".NormalizePath();
}
