/*
 * Runs an install-if-missing routine shared by managed applications, with each subclass supplying
 * a Name, an installed check and an install step. InstallIfNotInstalled checks first and, if the
 * app is missing, installs it and then checks again before calling the success hook. Logging
 * helpers put every message behind a prefix built from Name. ExecuteCommand runs a shell command
 * through IProcessTools and logs its output at a level that depends on whether the command
 * succeeded.
 */
using Serilog;
using Serilog.Events;
using EvroBex.Core.Tools;
using System;
using System.Threading.Tasks;

namespace EvroBex.Svc.Services.ManagedApplication
{
    /// <summary>
    /// Subclasses must implement Name, IsInstalled and Install, and may override the two virtual
    /// hooks. The two hooks are only called from InstallIfNotInstalled.
    /// </summary>
    public abstract class ManagedApplicationBase : IManagedApplicationBase
    {
        private readonly ILogger logger;
        private readonly IProcessTools processTools;
        
        protected abstract string Name { get; }
        protected abstract Task<bool> IsInstalled();
        protected abstract Task<bool> Install();

        protected ManagedApplicationBase(ILogger logger, IProcessTools processTools)
        {
            this.logger = logger;
            this.processTools = processTools;
        }

        /// <summary>
        /// The first IsInstalled call and OnAlreadyInstalled sit outside the try, so their
        /// exceptions propagate without the error log. Install returning false logs a warning and
        /// returns normally. Exceptions from Install, the second IsInstalled or OnSuccessfulInstall
        /// are logged at Error level and rethrown.
        /// </summary>
        public async Task InstallIfNotInstalled()
        {
            if (await IsInstalled())
            {
                Log("already installed, moving on");
                await OnAlreadyInstalled();
                return;
            }

            try
            {
                Log("starting installation");

                var isSuccessfullyInstalled = await Install();

                if (isSuccessfullyInstalled)
                {
                    Log("installed successfully");

                    // Install's own report is not trusted on its own: if the app still isn't
                    // detected afterwards, the method warns and skips OnSuccessfulInstall.
                    var installedAfterInstall = await IsInstalled();

                    if (!installedAfterInstall)
                    {
                        Log("is not found in the system after successful installation", LogEventLevel.Warning);
                        return;
                    }

                    await OnSuccessfulInstall();
                }
                else
                {
                    Log("installation failed", LogEventLevel.Warning);
                }
            }
            catch (Exception e)
            {
                Log("error during installation", LogEventLevel.Error, e);
                throw;
            }
        }

        protected virtual Task OnAlreadyInstalled()
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnSuccessfulInstall()
        {
            return Task.CompletedTask;
        }

        protected void Log(string message, LogEventLevel level = LogEventLevel.Information, Exception e = null)
        {
            logger.FlurlAsWarningOtherwise(level, e, FormatLogMessage(message));
        }

        /// <summary>
        /// The param value is passed as a property value for the message template, after the
        /// prefixed message.
        /// </summary>
        protected void Log<T>(string message, T param, LogEventLevel level, Exception e = null)
        {
            logger.FlurlAsWarningOtherwise(level, e, FormatLogMessage(message), param);
        }

        protected bool ExecuteCommand(string cmd)
        {
            return ExecuteCommand(cmd, out _);
        }

        /// <summary>
        /// The fourth value of the tuple returned by the process call is discarded. On failure,
        /// stdout and the error text are each logged as warnings, but only when they are non-empty.
        /// </summary>
        protected bool ExecuteCommand(string cmd, out string output)
        {
            var (success, stdout, error, _) = processTools.CreateProcessAndGetResultAndOutput(cmd);

            output = stdout;

            if (!success)
            {
                if (!string.IsNullOrEmpty(output))
                {
                    Log(output,  LogEventLevel.Warning);
                }

                if (!string.IsNullOrEmpty(error))
                {
                    Log(error,  LogEventLevel.Warning);
                }

                return false;
            }
            else
            {
                Log(output, LogEventLevel.Verbose);
            }

            return true;
        }

        /// <summary>
        /// For example, with Name "X" and the message "installed successfully", the result is
        /// "Managed app [X] - installed successfully".
        /// </summary>
        private string FormatLogMessage(string message)
        {
            return $"Managed app [{Name}] - {message}";
        }

    }
}
