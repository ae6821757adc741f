/*
 * Declares process and service helpers. These start processes, optionally as another user or in a
 * working directory, and capture their output. They also start and stop services, list users and
 * services, and kill processes. The process-running overloads return results in different shapes,
 * from a live Process, to a plain output string, to a tuple carrying a success flag, standard
 * output, error output and ProcessInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brinefen.Core.Common.Platform;

namespace EvroBex.Core.Tools
{
    public interface IProcessTools
    {
        /// <summary>
        /// rights is a chmod mode string and defaults to "755".
        /// </summary>
        Task ChmodToPathAsync(string path, string rights = "755");
        void ConsumeCPU(int percentage, CancellationToken ct);
        /// <summary>
        /// Returns the Process object, so the caller is responsible for waiting on it and disposing
        /// it.
        /// </summary>
        Process CreateNetCoreProcess(string cmd, string? workingDir = null, string? asUser = null);
        Process CreateProcess(string cmd, string workingDir = null, string? asUser = null, bool useShellExecute = false);
        string CreateProcessAndGetOutput(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false);
        Task<string> CreateProcessAndGetOutputAsync(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false);
        (bool Result, string output, string err, ProcessInfo processInfo) CreateProcessAndGetResultAndOutput(string cmd, string? workingDir = null, int timeoutMs = int.MaxValue, string asUser = null);
        /// <summary>
        /// timeoutMs defaults to int.MaxValue, which is 2147483647 ms, or about 24.8 days, so in
        /// practice the wait is unbounded unless a timeout is given.
        /// </summary>
        Task<(bool Result, string output, string err, ProcessInfo processInfo)> CreateProcessAndGetResultAndOutputAsync(string cmd, string? workingDir = null, int timeoutMs = int.MaxValue, string asUser = null);
        (Process process, StringBuilder sb) CreateProcessAndSubscribeToOutput(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false);
        bool EnsureServiceStarted(string serviceName, string? asUser = null);
        bool EnsureServiceStartedAtLeastForOneUser(string serviceName, IList<string> asUsers);
        bool EnsureServiceStopped(string serviceName, string? asUser = null);
        /// <summary>
        /// asUsers is nullable, so this overload accepts null as well as a list of users.
        /// </summary>
        bool EnsureServiceStopped(string serviceName, IEnumerable<string>? asUsers);
        Task<IEnumerable<string>> GetAllUiUsersRunningEvroBex();
        string GetCurrentProcessUser();
        string GetCurrentUser();
        Version GetOsVersion();
        ServiceInfo[] GetServices(string asUser = null);
        UserInfo[] GetUsers();
        int GetUserId(string userName);
        /// <summary>
        /// Initialize is synchronous here, unlike the asynchronous Initialize members on the
        /// service interfaces.
        /// </summary>
        void Initialize();
        bool KillProcess(int pid);
        void KillProcessesByName(string processName);
    }
}
