/*
 * Resolves macOS storage folders as fixed subfolders of one absolute app folder, rebuilt from
 * GetAppFolderPath on every call.
 */
using System.IO;

namespace Brinefen.Core.Common.Platform
{
    public class AppDirectoryServiceMac : IAppDirectoryService
    {
        public string GetAppFolderPath() => $"/Library/Application Support/BrinefenMSP/data";
        
        public string GetCertsPath() => Path.Combine(GetAppFolderPath(), "certs");

        public string GetLogsPath() => Path.Combine(GetAppFolderPath(), "logs");

        public string GetSettingsPath() => Path.Combine(GetAppFolderPath(), "settings");
        
        /// <summary>
        /// The app folder already ends in data, so this yields a data folder nested inside it.
        /// </summary>
        public string GetDataPath() => Path.Combine(GetAppFolderPath(), "data");
    }
}
