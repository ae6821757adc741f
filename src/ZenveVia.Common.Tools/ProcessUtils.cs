/*
 * Starts executables hidden, without a window or shell, and either returns the running Process or
 * waits within a timeout and reports a ProcessResult. Every waiting overload ends in
 * ExecuteHiddenApp(info, outputAction, errorAction). It passes stdout and stderr lines to
 * callbacks, waits for exit and then up to 30 seconds per stream for the last lines, and kills the
 * process on timeout. ExecuteHiddenApp(info) feeds those callbacks into a ProcessOutputBuilder.
 * The kill helpers refuse the current process and processes judged critical, and
 * GetProcessesByPath finds running processes by their full executable path.
 */
namespace ZenveVia.Common.Tools
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Serilog;

    /// <summary>
    /// Содержит вспомогательные методы для управления процессами
    /// </summary>
    public static class ProcessUtils
    {
        /// <summary>
        /// The caller owns the started Process; no stream is redirected, and a null
        /// workingDirectory means the executable's folder.
        /// </summary>
        public static Process StartHiddenApp(string filePath, string arguments = null, string workingDirectory = null)
        {
            var p = CreateHiddenProcess(filePath, arguments, workingDirectory, null);
            p.Start();
            return p;
        }

        /// <summary>
        /// Stream reading runs on background tasks whose Task is dropped, so the callbacks keep
        /// firing on other threads after this returns. Text without a trailing newline is still
        /// passed on. Stdin is redirected, so the caller can write to p.StandardInput.
        /// </summary>
        public static Process StartHiddenApp(string filePath, string arguments, string workingDirectory,
            Action<string> outputAction, Action<string> errorAction,
            Dictionary<string, string> envVariables = null)
        {
            var p = CreateHiddenProcess(filePath, arguments, workingDirectory, envVariables);

            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            p.Start();

            // StandardOutput and StandardError exist only once the process has started, so these
            // calls must follow Start.
            p.StandardOutput.ReadToTheEndWithoutWaitingForNewLine(nameof(p.StandardOutput), outputAction);
            p.StandardError.ReadToTheEndWithoutWaitingForNewLine(nameof(p.StandardError), errorAction);

            return p;
        }

        /// <summary>
        /// Выполняет приложение в скрытом режиме с таймаутом. При возникновении exceptions результат помечается как
        /// не завершенный корректно <see cref="ProcessResult.IsCompletedCorrectly"/>.
        /// </summary>
        /// <param name="timeout">Таймаут</param>
        /// <param name="filePath">Исполняемый файл</param>
        /// <param name="arguments">Аргументы</param>
        /// <param name="includeErrorToOutput">Включить вывод ошибок в результирующий вывод</param>
        /// <param name="envVariables">Переменные окружения</param>
        /// <returns>Прочитанный output</returns>
        public static ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            bool includeErrorToOutput = false, Dictionary<string, string> envVariables = null)
        {
            // OutputSizeLimit 0 is out of range, so ProcessOutputBuilder raises it to its 10 MiB
            // character maximum. The null WorkingDirectory is later derived from filePath.
            return ExecuteHiddenApp(new ExecuteHiddenAppInfo(filePath)
            {
                Timeout = timeout,
                Arguments = arguments,
                Environment = envVariables,
                IncludeErrorToOutput = includeErrorToOutput,
                OutputSizeLimit = 0
            });
        }

        /// <summary>
        /// Выполняет приложение в скрытом режиме с таймаутом. При возникновении exceptions результат помечается как
        /// не завершенный корректно <see cref="ProcessResult.IsCompletedCorrectly"/>.
        /// </summary>
        /// <param name="timeout">Таймаут</param>
        /// <param name="filePath">Исполняемый файл</param>
        /// <param name="arguments">Аргументы</param>
        /// <param name="outputAction">Output delegate</param>
        /// <param name="errorAction">Error delegate</param>
        /// <param name="envVariables">Переменные окружения</param>
        /// <returns>Результат выполнения</returns>
        public static ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            Action<string> outputAction, Action<string> errorAction,
            Dictionary<string, string> envVariables = null)
        {
            return ExecuteHiddenApp(timeout, filePath, arguments, null, outputAction, errorAction, envVariables);
        }

        /// <summary>
        /// Выполняет приложение в скрытом режиме с таймаутом. При возникновении exceptions результат помечается как
        /// не завершенный корректно <see cref="ProcessResult.IsCompletedCorrectly"/>.
        /// </summary>
        /// <param name="timeout">Таймаут</param>
        /// <param name="filePath">Исполняемый файл</param>
        /// <param name="arguments">Аргументы</param>
        /// <param name="workingDirectory">Working directory</param>
        /// <param name="outputAction">Output delegate</param>
        /// <param name="errorAction">Error delegate</param>
        /// <param name="envVariables">Переменные окружения</param>
        /// <returns>Результат выполнения</returns>
        public static ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
            string workingDirectory, Action<string> outputAction, Action<string> errorAction,
            Dictionary<string, string> envVariables = null)
        {
            // OutputSizeLimit has no effect here, since the callback overload never creates a
            // ProcessOutputBuilder.
            return ExecuteHiddenApp(new ExecuteHiddenAppInfo(filePath)
            {
                Timeout = timeout,
                Arguments = arguments,
                Environment = envVariables,
                WorkingDirectory = workingDirectory,
                OutputSizeLimit = 0
            }, outputAction, errorAction);
        }

        /// <summary>
        /// Stdout lines always go to the builder, and stderr lines only when IncludeErrorToOutput
        /// is set. A null OutputSizeLimit gives the builder's 10240-character default.
        /// </summary>
        public static ProcessResult ExecuteHiddenApp(ExecuteHiddenAppInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));

            var output = new ProcessOutputBuilder(info.OutputSizeLimit);
            var result = ExecuteHiddenApp(info, s => output.AddOutput(s), s =>
            {
                if (info.IncludeErrorToOutput) output.AddError(s);
            });
            // Replaces the empty Output set by the ProcessResult factories, so timed-out or failed
            // runs keep what was captured.
            result.Output = output.GetOutput();
            return result;
        }

        /// <summary>
        /// Выполняет приложение в скрытом режиме с таймаутом. При возникновении exceptions результат помечается как
        /// не завершенный корректно <see cref="ProcessResult.IsCompletedCorrectly"/>.
        /// </summary>
        /// <param name="info">Информация для выполнения скрипта</param>
        /// <param name="outputAction">Output delegate</param>
        /// <param name="errorAction">Error delegate</param>
        /// <returns>Результат выполнения</returns>
        public static ProcessResult ExecuteHiddenApp(ExecuteHiddenAppInfo info, Action<string> outputAction,
            Action<string> errorAction)
        {
            // Past these checks, exceptions during the run become a failed ProcessResult whose
            // ExitCode stays -1.
            if (info == null) throw new ArgumentNullException(nameof(info));
            if (outputAction == null) throw new ArgumentNullException(nameof(outputAction));
            if (errorAction == null) throw new ArgumentNullException(nameof(errorAction));

            // Declared outside the try so the finally block disposes whatever was created before a
            // failure.
            AutoResetEvent outputWaitHandle = null;
            AutoResetEvent errorWaitHandle = null;
            Process process = null;
            try
            {
                outputWaitHandle = new AutoResetEvent(false);
                errorWaitHandle = new AutoResetEvent(false);
                process = CreateHiddenProcess(info.FilePath, info.Arguments, info.WorkingDirectory,
                    info.Environment);

                // Redirection works because CreateHiddenProcess sets UseShellExecute to false.
                // Redirected stdin gives the child a pipe instead of inheriting this process's
                // input.
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.OutputDataReceived += (sender, args) =>
                {
                    try
                    {
                        // Null Data marks the end of stdout; the handle tells WaitByTimeout that
                        // the last line has been delivered.
                        if (args.Data == null)
                        {
                            Log.Debug("Received the last message in stdout");
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            outputAction?.Invoke(args.Data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Callback exceptions are logged here instead of escaping the event
                        // handler.
                        Log.Error(ex, "Output string received.");
                    }
                };

                process.ErrorDataReceived += (sender, args) =>
                {
                    try
                    {
                        if (args.Data == null)
                        {
                            Log.Debug("Received the last message in stderr");
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            errorAction?.Invoke(args.Data);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error string received.");
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Example: a 5-second Timeout waits 5000 ms; fractional milliseconds are cut off
                // by the cast.
                if (process.WaitForExit((int) info.Timeout.TotalMilliseconds))
                {
                    // WaitForExit with a timeout can return before the asynchronous readers
                    // deliver their last lines, so the end-of-stream handles are awaited before
                    // the result is built.
                    WaitByTimeout(outputWaitHandle, errorWaitHandle);

                    return ProcessResult.CreateCompleted(process.ExitCode);
                }

                // After the kill the streams are still drained so earlier lines reach the
                // callbacks. A 5-second timeout yields the message 'Timed out (00:00:05).'.
                process.KillProcessTree();
                WaitByTimeout(outputWaitHandle, errorWaitHandle);

                return ProcessResult.CreateFailed($"Timed out ({info.Timeout}).");
            }
            catch (Exception exception)
            {
                // Start failures, such as a missing executable, end here; the message holds the
                // command line and the exception text.
                Log.Error(exception, "Error of executing '" + info.FilePath + " " + info.Arguments + "'");
                return ProcessResult.CreateFailed(
                    "Error of executing '" + info.FilePath + " " + info.Arguments + "': " + exception.Message);
            }
            finally
            {
                outputWaitHandle?.Dispose();
                errorWaitHandle?.Dispose();
                process?.Dispose();
            }
        }

        /// <summary>
        /// Uses the caller's Process instance, which the caller still owns and must dispose.
        /// </summary>
        public static void KillProcessTree(this Process process)
            => KillProcessTreeInternal(process.Id, process);

        /// <summary>
        /// Looks the process up by id and disposes the Process it obtains.
        /// </summary>
        public static void KillProcessTree(int pid)
            => KillProcessTreeInternal(pid, null);

        private static void KillProcessTreeInternal(int pid, Process process)
        {
            // Id 0 and this process's own id are skipped silently and never killed.
            if (pid == 0) return;

            if (pid == Process.GetCurrentProcess().Id) return;

            // True when the Process is looked up here, so only that instance is disposed in
            // finally.
            var processCreated = process == null;

            try
            {
                if (process == null) process = Process.GetProcessById(pid);

                // The refusal is an InvalidOperationException. As the process has not exited, the
                // filtered catch skips it and the general catch logs and rethrows it.
                if (IsCriticalProcess(process, out var name))
                {
                    throw new InvalidOperationException($"Attempted to terminate critical system process '{name}'!");
                }

                if (process.HasExited)
                    Log.Debug("The process {pid} has already exited.", pid);
                else
                    process.Kill();
            }
            catch (InvalidOperationException) when (process?.HasExited == true)
            {
                // Reached when InvalidOperationException is thrown and the process has exited by
                // then, as when it ends between the HasExited check and Kill.
                Log.Debug("The process {pid} has already exited.", pid);

            }
            catch (ArgumentException e)
            {
                // GetProcessById throws ArgumentException when no process has that id; this is
                // only logged as a warning.
                Log.Warning(e, "The process {pid} couldn't be found, it might be expired.", pid);
            }
            catch (Exception e)
            {
                // Any other failure, such as the critical-process refusal or Kill being denied
                // access, is logged and rethrown.
                Log.Error(e, "Error killing process {pid}.", pid);
                throw;
            }
            finally
            {
                if (processCreated) process?.Dispose();
            }
        }

        /// <summary>
        /// A process counts as critical when its lowercased name is in the list below, empty or
        /// null, or when the kernel reports its break-on-termination flag. Doubt leans toward
        /// critical: a failure reading the name falls through to the flag query, and a failed query
        /// or nonzero status returns true. Only a missing ntdll.dll returns false.
        /// </summary>
        internal static bool IsCriticalProcess(Process process, out string name)
        {
            name = null;
            try
            {
                name = process.ProcessName?.ToLowerInvariant();
                switch (name)
                {
                    case "svchost":
                    case "winlogon":
                    case "csrss":
                    case "lsass":
                    case "smss":
                    case "wininit":
                    case "":
                    case null:
                        return true;

                    default:
                        break;
                }
            }
            catch
            {
            }

            try
            {
                // The query fills the 4-byte breakOnTermination; status 0 is success, and any
                // nonzero flag means critical.
                var breakOnTermination = 0;
                if (NtQueryInformationProcess(process.Handle, 0x1D, ref breakOnTermination, 4, out _) == 0)
                {
                    return breakOnTermination != 0;
                }
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch
            {
            }

            // Reached when Handle or the query threw or the status was nonzero, so
            // KillProcessTreeInternal refuses such processes.
            return true;
        }

        /// <summary>
        /// Uses the temp directory when Path.GetDirectoryName returns null, as for a root path like
        /// C:\, or throws on an invalid path. Both cases are logged as errors.
        /// </summary>
        private static string GetWorkingDirectory(string filePath)
        {
            try
            {
                var workingDirectory = Path.GetDirectoryName(filePath);
                if (workingDirectory == null)
                {
                    workingDirectory = Path.GetTempPath();
                    Log.Error("Error (NRE) getting working directory from '" + filePath +
                          "', temp directory is used: " + workingDirectory);
                }

                return workingDirectory;
            }
            catch (Exception e)
            {
                var workingDirectory = Path.GetTempPath();
                Log.Error(e, "Error getting working directory from '" + filePath +
                             "', temp directory is used: " + workingDirectory);
                return workingDirectory;
            }
        }

        /// <summary>
        /// Builds without starting. UseShellExecute false allows stream redirection and the
        /// environment changes below, and a null workingDirectory is derived from filePath.
        /// </summary>
        private static Process CreateHiddenProcess(string filePath, string arguments,
            string workingDirectory, Dictionary<string, string> envVariables = null)
        {
            var process = new Process
            {
                StartInfo =
                {
                    FileName = filePath,
                    Arguments = arguments,
                    WorkingDirectory = workingDirectory ?? GetWorkingDirectory(filePath),
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ErrorDialog = false,
                    CreateNoWindow = true
                }
            };

            // EnvironmentVariables starts from this process's environment, so the pairs are added
            // on top and replace inherited variables with the same name.
            if (envVariables != null)
            {
                foreach (var pair in envVariables) process.StartInfo.EnvironmentVariables[pair.Key] = pair.Value;
            }

            return process;
        }

        /// <summary>
        /// Waits up to 30 seconds for each end-of-stream signal in turn, at most 60 seconds. A
        /// missed signal is only logged and leaves the result unchanged.
        /// </summary>
        private static void WaitByTimeout(AutoResetEvent outputWaitHandle, AutoResetEvent errorWaitHandle)
        {
            var time = TimeSpan.FromSeconds(30);

            var outputIsSet = outputWaitHandle.WaitOne(time);
            var errorIsSet = errorWaitHandle.WaitOne(time);

            if (!outputIsSet || !errorIsSet)
                Log.Error($"Timeout waiting stdout/stderr (stdout: {outputIsSet}, stderr: {errorIsSet})");
        }

        /// <summary>
        /// Delivers a stream's text to action line by line, including a pending line with no
        /// newline, such as a prompt. A reader task queues single characters until Read returns -1
        /// or throws, and a parser task forms lines from the queue. The returned task ends when
        /// both do and faults if action throws.
        /// </summary>
        internal static Task ReadToTheEndWithoutWaitingForNewLine(this TextReader reader, string name, Action<string> action)
        {
            var queue = new ConcurrentQueue<char>();

            var readerTask = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var read = reader.Read();
                        if (read <= -1) break;

                        queue.Enqueue((char)read);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to read from the {name} stream", name);
                }
            });

            var parserTask = Task.Run(async () =>
            {
                var sb = new StringBuilder();
                while (true)
                {
                    if (queue.TryDequeue(out var ch))
                    {
                        // Each \r, \n or \r\n ends one line, and \n\n yields an empty line.
                        // Example: 'a\r\nb' gives 'a', then 'b' once the queue runs dry.
                        if (ch == '\r' || ch == '\n')
                        {
                            action.Invoke(sb.ToString());
                            sb.Clear();

                            // The \n of a \r\n pair is skipped only if it is already queued; if it
                            // arrives after the peek, it produces an extra empty line.
                            if (ch == '\r' && queue.TryPeek(out var p) && p == '\n') queue.TryDequeue(out var _);

                            continue;
                        }

                        sb.Append(ch);
                        continue;
                    }

                    // The queue is empty for now, so a partial line is flushed. Text split by a
                    // pause is therefore delivered in more than one call.
                    if (sb.Length > 0)
                    {
                        action.Invoke(sb.ToString());
                        sb.Clear();
                    }

                    // Ends only once the reader is done and the queue is drained; otherwise it
                    // polls every 500 ms.
                    if (readerTask.IsCompleted && queue.IsEmpty) break;
                    await Task.Delay(500);
                }
            });

            return Task.WhenAll(readerTask, parserTask);
        }

        /// <summary>
        /// Получить список запущенных процессов по названию процесса и его пути запуска.
        /// </summary>
        /// <param name="fullPath">Полный путь запуска</param>
        public static IEnumerable<Process> GetProcessesByPath(string fullPath)
        {
            // Candidates come from the file name without extension, so C:\Tools\app.exe gives app.
            // They are then matched on their full main-module path, ignoring case.
            var name = Path.GetFileNameWithoutExtension(fullPath);
            foreach (var proc in Process.GetProcessesByName(name))
            {
                var same = false;
                try
                {
                    // MainModule can throw, for example when access is denied; such processes
                    // count as non-matching.
                    same = StringComparer.OrdinalIgnoreCase.Equals(fullPath, proc.MainModule?.FileName);
                }
                catch (Win32Exception)
                {
                    // ignore
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    // Non-matching Process objects are disposed here; the caller must dispose each
                    // yielded match.
                    if (!same)
                    {
                        proc.Dispose();
                    }
                }

                if (same)
                {
                    // Lazy: processes are queried only when enumeration starts, and matches are
                    // returned one at a time.
                    yield return proc;
                }
            }

        }

        /// <summary>
        /// Returns an NTSTATUS where 0 means success; IsCriticalProcess reads the
        /// break-on-termination flag through it.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true)]
        internal static extern int NtQueryInformationProcess(IntPtr hProcess, int infoClass, ref int result, int resultSize, out int writtenSize);
    }
}
