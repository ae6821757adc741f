/*
 * Places Windows app storage in a brinefen folder under the machine-wide common application data
 * folder, so settings typically land in C:\ProgramData\brinefen\settings.
 */
using System;
using System.IO;

namespace Brinefen.Core.Common.Platform
{
    public class AppDirectoryServiceWindows : IAppDirectoryService
    {
        private const string MainProductName = "brinefen";
        
        public string GetAppFolderPath() => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                MainProductName
            );

        public string GetCertsPath() => Path.Combine(GetAppFolderPath(), "certs");

        public string GetLogsPath() => Path.Combine(GetAppFolderPath(), "logs");

        public string GetSettingsPath() => Path.Combine(GetAppFolderPath(), "settings");

        /// <summary>
        /// The app folder here does not end in data, so this folder sits one level below it.
        /// </summary>
        public string GetDataPath() => Path.Combine(GetAppFolderPath(), "data");
    }
}
