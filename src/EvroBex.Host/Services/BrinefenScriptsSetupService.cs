/*
 * Makes the brinefen command available system-wide by linking /usr/local/bin/brinefen to the
 * host's scripts/brinefen.sh, then marks the scripts folder contents executable. Both steps run as
 * shell command strings through processTools with paths escaped by EscapeForDoubleQuotes; any
 * exception is logged and swallowed.
 */
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using System.IO;
using System;
using Serilog;

namespace EvroBex.Host.Services
{
    public class BrinefenScriptsSetupService : IBrinefenScriptsSetupService
    {
        private readonly IEnvironment environment;
        private readonly IFileSystemTools fileSystemTools;
        private readonly ILogger logger;
        private readonly IProcessTools processTools;

        public BrinefenScriptsSetupService(IProcessTools processTools,
            IFileSystemTools fileSystemTools,
            IEnvironment environment,
            ILogger logger)
        {
            this.processTools = processTools;
            this.fileSystemTools = fileSystemTools;
            this.environment = environment;
            this.logger = logger;
        }

        public void Initialize()
        {
            try
            {
                // setup the "brinefen" command
                var scriptsPath = Path.Combine(environment.HostApplicationPath, "scripts");
                var brinefenScriptPath = Path.Combine(scriptsPath, "brinefen.sh");

                // delete old symbolic link if exists
                fileSystemTools.DeleteFile("/usr/local/bin/brinefen");

                // create symbolic link to /usr/local/bin
                logger.Information("creating link to brinefen.sh");
                // The && chain stops at the first failing step; chmod on the link changes the
                // permissions of the script it points to.
                var result = processTools.CreateProcessAndGetOutput(
                    $"mkdir -p /usr/local/bin && ln -s \"{EscapeForDoubleQuotes(brinefenScriptPath)}\" \"/usr/local/bin/brinefen\" && chmod 755 \"/usr/local/bin/brinefen\"");

                logger.Information("result: {output}", result);

                // recursive mark file as executable
                logger.Information("changing access permissions for the scripts folder");
                result = processTools.CreateProcessAndGetOutput("chmod -R 755 \"" + EscapeForDoubleQuotes(scriptsPath) + "\"/*");
                logger.Information("result: {output}", result);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "BrinefenScriptsSetup initialization failed");
            }
        }

        private static string EscapeForDoubleQuotes(string value)
        {
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again; for example a$b becomes a\$b.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("$", "\\$")
                .Replace("`", "\\`");
        }
    }
}
