/*
 * Keeps a named executable running by polling the process list twice a second from a background
 * task that the constructor starts. When no copy exists it launches the program through
 * Impersonation. When IsSingleProcessOnly is set and more than one copy is found, it shuts down
 * every copy and launches one fresh copy. Processes are matched only by the file name of
 * processPath without its extension, whatever their path. Stop cancels the loop,
 * StopAndKillProcesses also waits for the loop to end and then ends every matching process, and
 * EndSession pauses starts until the recorded winlogon process is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Monitor the processes to maintain only one or more copies of the process running at the same time
    /// </summary>
    public class ProcessWatchdog
    {
        private readonly string processPath;
        private readonly Mode mode; 
        private readonly bool tryConsoleSession;
        /// <summary>
        /// Caller-supplied request to end one process; KillThemAll calls it for every copy before
        /// it falls back to killing the process tree.
        /// </summary>
        private readonly Action<Process> shutdown;
        /// <summary>
        /// Name used for every process lookup, e.g. a processPath ending in "Agent.exe" matches
        /// processes named "Agent".
        /// </summary>
        private readonly string processName;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly Task monitoringTask;

        public enum Mode
        {
            AsCurrentUser,
            AsWinlogon
        }

        /// <summary>
        /// Session passed only to the first AsWinlogon start; StartProcess clears it afterwards, so
        /// later restarts pass null.
        /// </summary>
        private uint? targetSessionId;
        /// <summary>
        /// Id reported by the last AsWinlogon start; while endingSession is set, starts are skipped
        /// as long as a winlogon process with this id still exists.
        /// </summary>
        private int winlogonProcessId;
        private bool endingSession;
        /// <summary>
        /// Read on every poll, so a change takes effect at the next iteration.
        /// </summary>
        public bool IsSingleProcessOnly { get; set; }

        public ProcessWatchdog(
            string processPath, 
            Mode mode, 
            bool tryConsoleSession,
            Action<Process> shutdown,
            bool isSingleProcessOnly = true,
            uint? targetSessionId = null)
        {
            this.processPath = processPath;
            this.mode = mode;
            this.tryConsoleSession = tryConsoleSession;
            this.shutdown = shutdown;
            this.targetSessionId = targetSessionId;
            this.IsSingleProcessOnly = isSingleProcessOnly;
            processName = Path.GetFileNameWithoutExtension(processPath);
            cancellationTokenSource = new CancellationTokenSource();
            // Monitoring begins at once, so the process may be launched before the caller does
            // anything else with the watchdog.
            monitoringTask = Task.Run(() => Monitoring(cancellationTokenSource.Token), cancellationTokenSource.Token);
        }

        public void Stop()
        {
            cancellationTokenSource.CancelSafe("");
        }

        public async void StopAndKillProcesses()
        {
            cancellationTokenSource.CancelSafe("");
            // Waiting for the loop first keeps it from relaunching the process while the copies
            // below are being ended.
            await monitoringTask.ConfigureAwait(false);

            var processes = Process.GetProcessesByName(processName);
            KillThemAll(processes);
            Dispose(processes);
        }

        public void EndSession()
        {
            endingSession = true;
        }

        private async Task Monitoring(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // Checked once per iteration; the delays below also observe the token, so
                    // cancellation ends a pending wait.
                    token.ThrowIfCancellationRequested();

                    var processes = Process.GetProcessesByName(processName);

                    if (processes.Length < 1)
                    {
                        // The start result is not checked; if the start fails, the next poll 500
                        // ms later finds no process again and retries.
                        StartProcess();
                    }
                    else if (IsSingleProcessOnly && processes.Length > 1)
                    {
                        KillThemAll(processes);
                        // For example, if two copies are found, both are ended, one second passes
                        // and then a single new copy is started.
                        await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                        StartProcess();
                    }

                    // Releases the Process objects from this poll's lookup; it does not end the
                    // processes.
                    Dispose(processes);
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out of the loop, so it is logged only at debug
                // level.
                Log.Debug(@"The process watchdog was cancelled.");
            }
            catch (Exception e)
            {
                // Any other exception ends the loop for good, and nothing restarts it.
                Log.Error(e, @"Fatal error in the process watchdog.");
            }
        }

        private bool StartProcess()
        {
            try
            {
                bool result = true;
                // A session end is pending: starts are skipped until the winlogon process recorded
                // at the last AsWinlogon start has exited.
                if (endingSession)
                {
                    if (Process.GetProcessesByName("winlogon").Any(process => process.Id == winlogonProcessId))
                    {
                        Log.Debug("Skip starting the process because the current session are ending");
                        return false;
                    }
                    // The recorded winlogon process is gone, so normal starts resume.
                    endingSession = false;
                }
                
                Log.Debug($"Starting '{processPath}' {mode}...");
                switch (mode)
                {
                    case Mode.AsCurrentUser:
                        result = Impersonation.StartProcessAsCurrentUser(processPath, "", null, false, "winsta0\\default", false, tryConsoleSession, true);
                        break;
                    case Mode.AsWinlogon:
                        result = Impersonation.StartProcessAsWinlogon(processPath, out winlogonProcessId, "", null, false, "winsta0\\default", false, tryConsoleSession, targetSessionId);
                        // Cleared so only the first start targets the requested session.
                        targetSessionId = null;   
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                Log.Information("Start process '{processPath}' result: {result}.", processPath, result ? "Success" : "Failure");
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to start '{processPath}'.", processPath);
                // Failures become false, so the monitoring loop keeps polling.
                return false;
            }
        }

        /// <summary>
        /// Asks every process to shut down through the callback first, then waits up to 60 seconds
        /// for each in turn and kills the process tree of any that is still running. Asking all of
        /// them first lets them exit in parallel while the waits run one after another; with three
        /// stuck processes the worst case is three minutes of waiting.
        /// </summary>
        private void KillThemAll(Process[] processes)
        {
            var processLog = new StringBuilder("Watchdog kills processes: ");
            foreach (var process in processes)
            {
                processLog.Append($"[{process.Id}] {process.ProcessName};");
            }
            Log.Debug(processLog.ToString());

            foreach (var process in processes)
            {
                if (process == null)
                {
                    continue;
                }

                try
                {
                    shutdown.Invoke(process);
                }
                catch (EndpointNotFoundException e)
                {
                    Log.Information(e, "Endpoint not found while shutting down watchdog.");
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Error shutdown [{process.Id}] {process.ProcessName} process in a watchdog.");
                }
            }

            foreach (var process in processes)
            {
                if (process == null)
                {
                    continue;
                }

                try
                {
                    if (process.WaitForExit(60_000))
                    {
                        continue;
                    }

                    ProcessUtils.KillProcessTree(process);
                    Log.Warning($@"Kill [{process.Id}] {process.ProcessName} process.");
                }
                catch (Exception e)
                {
                    Log.Error(e, @"Error killing processes in a watchdog.");
                }
            }
        }

        /// <summary>
        /// Releases the handle objects only; the processes they refer to are not affected.
        /// </summary>
        private void Dispose(Process[] processes)
        {
            try
            {
                foreach (var processLoop in processes)
                {
                    processLoop?.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error dispossing process in a watchdog.");
            }
        }
    }
}
