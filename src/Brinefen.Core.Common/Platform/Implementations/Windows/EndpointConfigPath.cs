/*
 * Locates the Windows endpoint configuration as config.json next to the executing assembly's file,
 * not in the settings folder, so it moves with that assembly.
 */
using System.IO;
using System.Reflection;

namespace Brinefen.Core.Common.Platform
{
    public class EndpointConfigPathWindows : IEndpointConfigPath
    {
        private const string ConfigFileName = "config.json";

        public string GetFullFilePath() => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            ConfigFileName
        );
    }
}
