using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Core.Tools
{
    public class ApplicationInfoTools : IApplicationInfoTools
    {
        private readonly ILogger _logger;
        private readonly IFileSystemTools _fileSystemTools;

        public ApplicationInfoTools(ILogger logger, IFileSystemTools fileSystemTools)
        {
            _logger = logger;
            _fileSystemTools = fileSystemTools;
        }

        /// <summary>
        ///     Version of the running application: meta/version.json beside its binary, else the entry assembly's version
        /// </summary>
        public Version GetCurrentApplicationVersion()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "meta", "version.json");
            try
            {
                if (_fileSystemTools.IsFileExists(path))
                {
                    return _fileSystemTools.ReadAllTextAs<ApplicationVersionInfo>(path).Version;
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to read application version from {path}", path);
            }

            return Assembly.GetEntryAssembly()?.GetName().Version;
        }

        public Task<Version> GetCurrentApplicationVersionAsync() => Task.FromResult(GetCurrentApplicationVersion());
    }
}
