/*
 * Instance facade over ProcessUtils for running, starting, finding and killing processes, plus a
 * launch that does not wait. The execute and start overloads pass their arguments straight
 * through. KillProcessByPath uses Result.Try so an exception becomes a failed Result, and the two
 * query methods run their lookup inside ResultExt.Try.
 */
namespace ZenveVia.Common.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using CSharpFunctionalExtensions;

    public class ProcessService : IProcessService
    {
        /// <summary>
        /// ProcessUtils runs this with the executable's folder as working directory and a 10 MiB
        /// character output cap.
        /// </summary>
        public ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            bool includeErrorToOutput = false, Dictionary<string, string> envVariables = null)
        {
            return ProcessUtils.ExecuteHiddenApp(timeout, filePath, arguments, includeErrorToOutput, envVariables);
        }

        public ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            Action<string> outputAction, Action<string> errorAction,
            Dictionary<string, string> envVariables = null)
        {
            return ProcessUtils.ExecuteHiddenApp(timeout, filePath, arguments, outputAction, errorAction,
                envVariables);
        }

        public ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            string workingDirectory, Action<string> outputAction, Action<string> errorAction,
            Dictionary<string, string> envVariables = null)
        {
            return ProcessUtils.ExecuteHiddenApp(timeout, filePath, arguments, workingDirectory, outputAction,
                errorAction, envVariables);
        }

        /// <summary>
        /// The returned Process is already started and its streams are read in the background; the
        /// caller owns it and must dispose it.
        /// </summary>
        public Process StartHiddenApp(string filePath, string arguments, string workingDirectory,
            Action<string> outputAction, Action<string> errorAction, Dictionary<string, string> envVariables = null)
        {
            return ProcessUtils.StartHiddenApp(filePath, arguments, workingDirectory, outputAction, errorAction,
                envVariables);
        }

        /// <summary>
        /// Starts the process and returns at once; the Process object from Process.Start is neither
        /// kept nor waited on.
        /// </summary>
        public void ExecuteAppWithoutWaitingForFinish(string fileName, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo
            {
                WorkingDirectory = workingDirectory,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = arguments,
                CreateNoWindow = true,
                FileName = fileName
            };

            Process.Start(startInfo);
        }

        /// <summary>
        /// Проверяет наличие процесса по имени.
        /// </summary>
        /// <param name="processName">Имя процесса</param>
        public Result<bool> IsProcessRunning(string processName)
        {
            // Matches by process name only, so a process with that name from any path counts.
            return ResultExt.Try(() =>
                Process.GetProcessesByName(processName).Any(), false, nameof(IsProcessRunning));
        }

        /// <summary>
        /// Проверяет наличие процесса по пути запуска.
        /// </summary>
        /// <param name="fullPath">Полный путь запуска процесса</param>
        public Result<bool> IsProcessRunningByPath(string fullPath)
        {
            // Enumerates every match instead of stopping at the first, so each Process yielded by
            // GetProcessesByPath is disposed here.
            return ResultExt.Try(() =>
            {
                var isRun = false;
                foreach (var process in ProcessUtils.GetProcessesByPath(fullPath))
                {
                    process.Dispose();
                    isRun = true;
                }

                return isRun;
            }, false, nameof(IsProcessRunningByPath));
        }

        /// <summary>
        /// Убить процесс по его пути запуска.
        /// </summary>
        /// <param name="fullPath">Полный путь запуска процесса</param>
        public Result KillProcessByPath(string fullPath)
        {
            // Result.Try turns the exception thrown at the end into a failed Result; with no
            // matching process the result is a success.
            return Result.Try(() =>
            {
                Exception error = null;
                foreach (var process in ProcessUtils.GetProcessesByPath(fullPath))
                    try
                    {
                        ProcessUtils.KillProcessTree(process);
                    }
                    catch (Exception e)
                    {
                        // the others are still killed, the first error is reported after them
                        error = error ?? e;
                    }
                    finally
                    {
                        // Each matched Process is disposed whether or not killing it succeeded.
                        process.Dispose();
                    }

                if (error != null) throw error;
            });
        }
    }
}
