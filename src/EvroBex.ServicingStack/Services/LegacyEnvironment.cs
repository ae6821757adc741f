/*
 * Supplies the fixed paths of the pre-migration layout: the app bundle under /Applications and
 * data under /usr/local/var/BrinefenMSP. The shared Default instance is what
 * ApplicationSupportMigration passes to its config services, so they read the legacy settings.
 * Username reflects the account the process runs as.
 */
using System;
using Newtonsoft.Json;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class LegacyEnvironment : IEnvironment, ISettingsPathEnvironment
    {
        public static readonly IEnvironment Default = new LegacyEnvironment();

        public string Username => Environment.UserName;
        public string UninstallScriptPath => "/Applications/BrinefenMSP.app/Contents/MacOS/"
            + "servicingstack/scripts/uninstall.sh";

        public string BrinefenMspRootPath => "/Applications/BrinefenMSP.app/Contents/MacOS";
        public string AppsStorage => "/usr/local/var/BrinefenMSP/apps";
        public string SettingsPath => "/usr/local/var/BrinefenMSP/settings";
        public string DownloadPath => "/usr/local/var/BrinefenMSP/downloads";
        public string ResourcesPath => "/usr/local/var/BrinefenMSP/resources";
        public string LogsPath => "/usr/local/var/BrinefenMSP/logs";
    }
}
