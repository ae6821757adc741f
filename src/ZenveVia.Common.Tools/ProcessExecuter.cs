/*
 * Runs an executable hidden with both streams redirected, waits within a timeout and returns its
 * stdout as one string. ExecuteHiddenApp does the work and lets start failures throw.
 * SafeExecuteHiddenApp wraps it and turns any exception into a logged false with empty output.
 * Stdout lines are gathered in a StringBuilder, while stderr lines only go to the injected logger
 * at Information level.
 */
namespace ZenveVia.Common.Tools
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Logging;

    public class ProcessExecuter
    {
        private readonly ICustomLogger logger;

        public ProcessExecuter(ICustomLogger logger)
        {
            this.logger = logger;
        }

        public bool SafeExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            string workingDirectory, out string output)
        {
            try
            {
                return ExecuteHiddenApp(timeout, filePath, arguments, workingDirectory, out output);
            }
            catch (Exception ex)
            {
                output = string.Empty;
                logger.Error(ex, "Error running " + filePath + " " + arguments);
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the process exits and both streams signal their end. Each of the
        /// three waits gets the full timeout, so a 5 s timeout can take up to 15 s. Otherwise the
        /// process is killed and output is empty.
        /// </summary>
        public bool ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments, string workingDirectory,
            out string output)
        {
            using (var outputWaitHandle = new AutoResetEvent(false))
            using (var errorWaitHandle = new AutoResetEvent(false))
            using (var process = CreateHiddenProcess(filePath, arguments, workingDirectory))
            {
                // Needed for the DataReceived events below; redirection works only because
                // CreateHiddenProcess sets UseShellExecute to false.
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                var outputBuilder = new StringBuilder();
                process.OutputDataReceived += (sender, args) =>
                {
                    try
                    {
                        // Null Data marks the end of stdout; the handle tells the waiting thread
                        // that every line has been appended.
                        if (args.Data == null) outputWaitHandle.Set();
                        else outputBuilder.AppendLine(args.Data);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Output string received.");
                    }
                };

                process.ErrorDataReceived += (sender, args) =>
                {
                    try
                    {
                        if (args.Data == null) errorWaitHandle.Set();
                        else logger.Information(Path.GetFileName(filePath) + " (error): " + args.Data);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error string received.");
                    }
                };

                // Asynchronous reading can begin only on a started process, so Start comes first.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (process.WaitForExit((int) timeout.TotalMilliseconds) &&
                    outputWaitHandle.WaitOne(timeout) &&
                    errorWaitHandle.WaitOne(timeout))
                {
                    output = outputBuilder.ToString();
                    return true;
                }

                process.Kill();
                output = string.Empty;
                return false;
            }
        }

        private static Process CreateHiddenProcess(string filePath, string arguments, string workingDirectory)
        {
            return new Process
            {
                StartInfo =
                {
                    FileName = filePath,
                    Arguments = arguments,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ErrorDialog = false,
                    CreateNoWindow = true
                }
            };
        }
    }
}
