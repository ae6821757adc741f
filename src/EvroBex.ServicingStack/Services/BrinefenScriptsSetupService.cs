/*
 * Copies the scripts folder bundled with the app into the scripts folder under
 * BrinefenMspRootPath, links /usr/local/bin/brinefen to the copied brinefen.sh, and marks the
 * copied files executable. Initialize runs these steps in order through the file-system and
 * process helpers. Any exception is logged and not rethrown, so a step that fails skips all the
 * steps after it.
 */
using System;
using System.IO;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using Serilog;

namespace EvroBex.ServicingStack.Services
{
    public class BrinefenScriptsSetupService : IBrinefenScriptsSetupService
    {
        private readonly IProcessTools processTools;
        private readonly IFileSystemTools fileSystemTools;
        private readonly IEnvironment environment;
        private readonly ILogger logger;

        public BrinefenScriptsSetupService(IProcessTools processTools, IFileSystemTools fileSystemTools,
            IEnvironment environment, ILogger logger)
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
                // The source is the scripts folder in the directory that holds this class's
                // assembly, not the working directory.
                var brinefenScriptsSource = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "scripts");
                var brinefenScriptsTarget = Path.Combine(environment.BrinefenMspRootPath, "scripts");

                fileSystemTools.CreateDirectoryIfNotExist(brinefenScriptsTarget);

                logger.Information("BrinefenScriptsSetup: Copy scripts from {source} to {target}", brinefenScriptsSource, brinefenScriptsTarget);
                fileSystemTools.CopyDirectory(brinefenScriptsSource, brinefenScriptsTarget, true);

                var brinefenSrc = Path.Combine(brinefenScriptsTarget, "brinefen.sh");
                var brinefenTarget = "/usr/local/bin/brinefen";

                // The old link is removed first because ln -s will not replace an existing target,
                // so a second run would otherwise fail at the link step.
                fileSystemTools.DeleteFile(brinefenTarget);
                // The commands are chained with &&, so chmod runs only when mkdir and ln both
                // succeed. The output is only logged.
                var output = processTools.CreateProcessAndGetOutput($"mkdir -p /usr/local/bin && ln -s \"{brinefenSrc}\" \"{brinefenTarget}\" && chmod 755 \"{brinefenTarget}\"");
                logger.Information("result: {output}", output);
                output = processTools.CreateProcessAndGetOutput($"chmod 755 \"{brinefenScriptsTarget}\"/*");
                logger.Information("result: {output}", output);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "BrinefenScriptsSetup initialization failed");
            }
        }
    }
}
