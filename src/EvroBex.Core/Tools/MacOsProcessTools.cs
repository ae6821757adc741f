using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Brinefen.Core.Common.Platform;
using EvroBex.Core.Services;

namespace EvroBex.Core.Tools
{
    public class MacOsProcessTools : IProcessTools
    {
        public static IProcessTools Default { get; } = new MacOsProcessTools(Log.Logger, FileSystemTools.Default, MacosNativeLib.Default);
        private const string LoggerPrefix = "ProcessTools: ";
        private readonly IFileSystemTools fileSystem;
        private readonly ILogger logger;
        private readonly IMacosNativeLib macosNativeLib;
        private string netcoreClrPath = string.Empty;

        public MacOsProcessTools(ILogger logger, IFileSystemTools fileSystem, IMacosNativeLib macosNativeLib)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.macosNativeLib = macosNativeLib;
        }

        private string ClrPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(netcoreClrPath))
                {
                    Initialize();
                }
                return netcoreClrPath;
            }
        }

        public int GetUserId(string userName)
        {
            return GetUsers().FirstOrDefault(p => p.UserName == userName)?.Id ?? 0;
        }

        public void Initialize()
        {
            var bundledClrPath = Path.Combine(new MacOsEnvironment().HostApplicationPath, "syncroclr", "dotnet");
            netcoreClrPath = fileSystem.IsFileExists(bundledClrPath) ? bundledClrPath : "dotnet";
            logger.Information("BrinefenCRL detected as {path}", netcoreClrPath);
            SetupPathEnvironmentVariable();
        }

        public (Process, StringBuilder) CreateProcessAndSubscribeToOutput(string cmd, string workingDir = default(string), string asUser = default(string),
            bool useShellExecute = default(bool))
        {
            var process = CreateProcess(cmd, workingDir, asUser, useShellExecute);
            var sb = new StringBuilder();
            if (useShellExecute)
            {
                return (process, sb);
            }
            process.OutputDataReceived += (s, d) =>
            {
                lock (sb)
                {
                    sb.AppendLine(d.Data);
                }
            };
            process.ErrorDataReceived += (s, d) =>
            {
                lock (sb)
                {
                    sb.AppendLine(d.Data);
                }
            };
            return (process, sb);
        }

        public string CreateProcessAndGetOutput(string cmd, string workingDir = default(string), string asUser = default(string),
            bool useShellExecute = default(bool))
        {
            return CreateProcessAndGetOutputAsync(cmd, workingDir, asUser, useShellExecute).Result;
        }

        public Task<string> CreateProcessAndGetOutputAsync(string cmd, string workingDir = default(string),
            string asUser = default(string), bool useShellExecute = default(bool))
        {
            var (process, sb) = CreateProcessAndSubscribeToOutput(cmd, workingDir, asUser, useShellExecute);
            process.Start();
            if (!useShellExecute)
            {
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
            }
            return Task.Run(() =>
            {
                process.WaitForExit();
                process.Dispose();
                lock (sb)
                {
                    return sb.ToString();
                }
            });
        }

        public (bool Result, string output, string err, ProcessInfo processInfo) CreateProcessAndGetResultAndOutput(string cmd, string workingDir = default(string), int timeoutMs = int.MaxValue,
            string asUser = default(string))
        {
            return CreateProcessAndGetResultAndOutputAsync(cmd, workingDir, timeoutMs, asUser).Result;
        }

        public async Task<(bool Result, string output, string err, ProcessInfo processInfo)> CreateProcessAndGetResultAndOutputAsync(
            string cmd,
            string workingDir = default(string), int timeoutMs = int.MaxValue,
            string asUser = default(string))
        {
            var sbOutput = new StringBuilder();
            var sbError = new StringBuilder();
            var process = CreateProcess(cmd, workingDir, asUser, false);

            try
            {
                using (var outputWaitHandle = new AutoResetEvent(false))
                using (var errorWaitHandle = new AutoResetEvent(false))
                {
                    DateTime startTime;
                    bool result;
                    var started = false;
                    try
                    {
                        process.OutputDataReceived += (s, d) =>
                        {
                            if (d.Data == null)
                            {
                                try
                                {
                                    outputWaitHandle.Set();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                                return;
                            }

                            sbOutput.AppendLine(d.Data);
                        };
                        process.ErrorDataReceived += (s, d) =>
                        {
                            if (d.Data == null)
                            {
                                try
                                {
                                    errorWaitHandle.Set();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                                return;
                            }
                            sbError.AppendLine(d.Data);
                        };
                        started = process.Start();

                        process.BeginErrorReadLine();
                        process.BeginOutputReadLine();

                        startTime = DateTime.Now; // process.StartTime throws once a short script has already ended and been reaped
                        var waitResult = process.WaitForExit(timeoutMs);

                        if (!waitResult)
                        {
                            var killAttempts = 5;
                            while (!process.HasExited && killAttempts-- > 0)
                            {
                                KillProcess(process.Id);
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                            sbError.AppendLine("-- Waiting was interrupted because of timeout --");
                        }

                        result = waitResult && process.ExitCode == 0;
                    }
                    finally
                    {
                        if (started)
                        {
                            outputWaitHandle.WaitOne(timeoutMs);
                            errorWaitHandle.WaitOne(timeoutMs);
                        }
                    }

                    var output = sbOutput.ToString().TrimEnd('\n');
                    var err = sbError.ToString().TrimEnd('\n');

                    var processInfo = new ProcessInfo
                    {
                        ExitCode = process.HasExited ? process.ExitCode : -1,
                        StartTime = startTime,
                        Duration = (process.HasExited ? process.ExitTime : DateTime.Now) - startTime
                    };
                    return (result, output, err, processInfo);
                }
            }
            finally
            {
                process?.Dispose();
            }
        }

        public Process CreateProcess(string cmd, string workingDir = default(string), string asUser = default(string),
            bool useShellExecute = default(bool))
        {
            var escapedArgs = cmd.Replace("\"", "\\\"").Replace("\r\n", "\n");
            if (!string.IsNullOrEmpty(asUser))
            {
                var user = GetUsers().FirstOrDefault(p => p.UserName == asUser);
                if (user != null)
                {
                    escapedArgs = $@"launchctl asuser {user.Id} sudo -u {user.UserName} /bin/bash << EOF
{escapedArgs}
EOF";
                }
                logger.Verbose("running process {cmd} as user {@user} with command line {line}", cmd, user, escapedArgs);
            }
            var process = new Process
            {
                StartInfo =
                {
                    FileName = "/bin/bash",
                    Arguments = "-c \"" + escapedArgs + "\"",
                    RedirectStandardOutput = !useShellExecute,
                    RedirectStandardError = !useShellExecute,
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDir
                }
            };
            logger.Debug("Created sub process {escapedArgs} in workingDir {workingDir}", escapedArgs, workingDir);
            return process;
        }

        public Process CreateNetCoreProcess(string cmd, string workingDir = default(string), string asUser = default(string))
        {
            return CreateProcess($"\"{ClrPath}\" {cmd}", workingDir, asUser);
        }

        /// <summary>
        /// Tries to stop agent/demon process by convention during some period of time.
        /// </summary>
        /// <param name="serviceName">Service name or convension id</param>
        /// <param name="asUser">Possible user to start under</param>
        /// <returns>True if process didn't exist or unloaded. False if case of different issues</returns>
        public bool EnsureServiceStopped(string serviceName, string asUser = null)
        {
            try
            {
                logger.Information("Stopping service {serviceName} as user: {asUser}", serviceName, asUser);
                var service = GetServices(asUser).FirstOrDefault(p => p.Name == serviceName);
                if (service?.PID == null)
                {
                    logger.Information("Service {serviceName} already stopped", serviceName);
                    return true;
                }

                foreach (var plist in FindDaemonOrAgentPlistPath(serviceName).DefaultIfEmpty())
                {
                    if (plist == null)
                    {
                        logger.Information("Can't find plist source for daemon/agent {appServiceName}. Going to kill by pid {pid}",
                            serviceName, service.PID);
                        KillProcess(service.PID.Value);
                        continue;
                    }

                    const int attempts = 5;
                    int i;
                    for (i = 0; i++ < attempts;)
                    {
                        var cmd = $"launchctl unload {plist}";
                        var result = CreateProcessAndGetOutput(cmd, asUser: asUser);
                        logger.Information("result of {cmd} as user {asUser}: {output}", cmd, asUser, result);

                        service = GetServices(asUser).FirstOrDefault(p => p.Name == serviceName);
                        if (service?.PID == null)
                        {
                            logger.Information("Service {serviceName} unloaded", serviceName);
                            break;
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }

                    if (i > attempts)
                    {
                        logger.Warning("Can't stop service/daemon/agent {appServiceName}", serviceName);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to start agent/demon 
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="asUsers">Possible user to start under</param>
        /// <returns>If any service started</returns>
        public bool EnsureServiceStartedAtLeastForOneUser(string serviceName, IList<string> asUsers)
        {
            var somethingStarted = false;
            foreach (var user in asUsers)
            {
                somethingStarted |= EnsureServiceStarted(serviceName, user);
            }
            return somethingStarted;
        }

        /// <summary>
        /// Tries to stop agent/demon for every given user
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="asUsers">Possible users to stop under</param>
        /// <returns>If the service was stopped for all users</returns>
        public bool EnsureServiceStopped(string serviceName, IEnumerable<string> asUsers)
        {
            var allStopped = true;
            foreach (var user in asUsers)
            {
                allStopped = EnsureServiceStopped(serviceName, user) & allStopped;
            }
            return allStopped;
        }

        public ServiceInfo[] GetServices(string asUser = null)
        {
            try
            {
                return CreateProcessAndGetOutput("launchctl list", asUser: asUser).Split(Environment.NewLine)
                    .Select(p =>
                    {
                        var match = Regex.Match(p, @"([\d|-]+)\t(-?\d+)\t(.+)");
                        if (!match.Success || match.Groups.Count != 4) return null;
                        return new ServiceInfo
                        {
                            Name = match.Groups[3].Value,
                            Status = int.Parse(match.Groups[2].Value),
                            PID = match.Groups[1].Value == "-" ? (int?) null : int.Parse(match.Groups[1].Value)
                        };
                    })
                    .Where(p => p != null).ToArray();
            }
            catch (Exception e)
            {
                logger.Warning(e, "Can't get process list");
                return null;
            }
        }

        public string GetCurrentUser()
        {
            return macosNativeLib.GetCurrentUser();
        }

        public string GetCurrentProcessUser()
        {
            return macosNativeLib.GetCurrentProcessUser();
        }

        public Version GetOsVersion()
        {
            return macosNativeLib.GetOsVersion();
        }

        private string[] FindDaemonOrAgentPlistPath(string serviceName)
        {
            var result = new List<string>();

            var plist = Path.Combine("/Library/LaunchDaemons", serviceName + ".plist");
            if (fileSystem.IsFileExists(plist))
            {
                result.Add(plist);
            }

            plist = Path.Combine("/Library/LaunchAgents", serviceName + ".plist");
            if (fileSystem.IsFileExists(plist))
            {
                result.Add(plist);
            }

            // Search thru the folders for agent
            foreach (var user in fileSystem.GetDirectoriesNamesFromPath("/Users").Where(p => p != "Shared"))
            {
                plist = Path.Combine("/Users", user, @"Library/LaunchAgents", serviceName + ".plist");
                if (fileSystem.IsFileExists(plist))
                {
                    result.Add(plist);
                }
            }
            return result.ToArray();
        }

        private static bool IsServiceRunning(ServiceInfo service)
        {
            // PID is missing or 0 when process does not exists
            return service?.PID != null && service.PID != 0;
        }

        private void SetupPathEnvironmentVariable()
        {
            SetupPathInEnvironment("/usr/local/bin");
            SetupPathInEnvironment("/usr/local/share/dotnet/x64");
        }

        private void SetupPathInEnvironment(string path)
        {
            var oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            var pathParts = oldPath.Split(":");
            if (pathParts.Contains(path))
            {
                return;
            }
            var pathUpdated = pathParts.Append(path);
            Environment.SetEnvironmentVariable("PATH", string.Join(":", pathUpdated));
            logger.Information("Added {0} to the PATH environment variable", path);
        }

        public bool EnsureServiceStarted(string serviceName, string asUser = null)
        {
            try
            {
                var service = GetServices(asUser).FirstOrDefault(p => p.Name == serviceName);
                if (IsServiceRunning(service))
                {
                    logger.Warning("Service {name} already running", serviceName);
                    return true;
                }

                var serviceStarted = false;
                var plists = FindDaemonOrAgentPlistPath(serviceName);
                logger.Information("trying start service {name} as user {user} from next plists:{@plists}", serviceName, asUser, plists);

                foreach (var plist in plists)
                {
                    logger.Information("trying to start service {serviceName} plist {plist} as user {asUser}", serviceName, plist, asUser);
                    if (!fileSystem.IsFileExists(plist))
                    {
                        logger.Warning("Can't find plist '{plist}' for service {serviceName}", plist, serviceName);
                        continue;
                    }

                    {
                        var unloadCommand = $"launchctl unload {plist}";
                        var unloadOutput = CreateProcessAndGetOutput(unloadCommand, asUser: asUser);
                        logger.Information("output for command '{command}': {output}", unloadCommand.Trim(), unloadOutput.Trim());
                    }
                    {
                        var loadCommand = $"launchctl load {plist}";
                        var loadOutput = CreateProcessAndGetOutput(loadCommand, asUser: asUser);
                        logger.Information("output for command '{command}': {output}", loadCommand.Trim(), loadOutput.Trim());
                    }
                    {
                        var startCommand = $"launchctl start {serviceName}";
                        var startOutput = CreateProcessAndGetOutput(startCommand, asUser: asUser);
                        logger.Information("output for command '{command}': {output}", startCommand.Trim(), startOutput.Trim());
                    }
                    service = GetServices(asUser)?.FirstOrDefault(p => p.Name == serviceName);
                    if (!IsServiceRunning(service))
                    {
                        logger.Warning("Service {name} still not running", serviceName);
                    }
                    else
                    {
                        logger.Information("Service {name} running as process with PID={PID}", serviceName, service.PID);
                        serviceStarted = true;
                    }
                }
                return serviceStarted;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to start service {serviceName}", serviceName);
                return false;
            }
        }

        /// <summary>
        /// Kills all processes with name
        /// </summary>
        /// <param name="processName">Name or convension id</param>
        public void KillProcessesByName(string processName)
        {
            try
            {
                logger.Information("{loggerPrefix} Killing processes by name {processName}", LoggerPrefix, processName);
                var processes = Process.GetProcessesByName(processName);
                logger.Information("{loggerPrefix} are founded: {processNames}", LoggerPrefix,
                    string.Join(", ", processes.Select(p => $"[{p.Id}]{p.ProcessName}")));
                foreach (var p in processes)
                {
                    KillProcess(p.Id);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to kill processes by name {processName}", processName);
            }
        }

        public UserInfo[] GetUsers()
        {
            try
            {   
                return CreateProcessAndGetOutput("dscl . -list /Users UniqueID").Split("\n")
                    .Select(str =>
                    {
                        var items = str.Split(" ").Where(p => !string.IsNullOrEmpty(p.Trim())).ToArray();
                        if (items.Length != 2)
                        {
                            return null;
                        }
                        int.TryParse(items[1], out var userId);
                        return new UserInfo(items[0], userId);
                    }).Where(p => p != null && p.Id > 500)
                    .ToArray();
            }
            catch (Exception e)
            {
                logger.Information(e, "Failed to get users list");
                return Array.Empty<UserInfo>();
            }
        }

        public bool KillProcess(int pid)
        {
            try
            {
                var process = Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
                if (process == null)
                {
                    logger.Information("{loggerPrefix} Process with {pid} not found", LoggerPrefix, pid);
                    return true;
                }

                try
                {
                    process.Kill();
                    process = Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
                    if (process == null)
                    {
                        logger.Information("{loggerPrefix} Process with {pid} killed", LoggerPrefix, pid);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    logger.Warning(e, "{loggerPrefix} Can't kill process with pid {pid} with netcore api", LoggerPrefix, pid);
                }

                try
                {
                    CreateProcessAndGetOutput($"kill {pid}");
                    process = Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
                    if (process == null)
                    {
                        logger.Information("{loggerPrefix} Process with {pid} killed", LoggerPrefix, pid);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    logger.Warning(e, "{loggerPrefix} Can't kill process with pid {pid} with kill command", LoggerPrefix, pid);
                }

                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, "{loggerPrefix} Can't kill process with pid {pid}", LoggerPrefix, pid);
                return false;
            }
        }

        public void ConsumeCPU(int percentage, CancellationToken ct)
        {
            Task.Factory.StartNew(() =>
                {
                    if (percentage < 0 || percentage > 100)
                        throw new ArgumentException("percentage");

                    var w = new Stopwatch();
                    w.Start();
                    for (;;)
                    {
                        ct.ThrowIfCancellationRequested();

                        if (w.ElapsedMilliseconds > percentage)
                        {
                            Thread.Sleep(100 - percentage);
                            w.Reset();
                            w.Start();
                        }
                    }
                }, ct);
        }

        public async Task ChmodToPathAsync(string path, string rights = "755")
        {
            var cmd = "chmod " + rights + " " + QuoteForShell(path ?? string.Empty);
            var output = await CreateProcessAndGetOutputAsync(cmd);
            logger.Information("Output for {cmd}: {output}", cmd, output);
        }

        private static string QuoteForShell(string value)
        {
            return "'" + value.Replace("\\", "\\\\").Replace("$", "\\$").Replace("`", "\\`").Replace("'", "'\\''") + "'";
        }

        public async Task<IEnumerable<string>> GetAllUiUsersRunningEvroBex()
        {
            var users = await CreateProcessAndGetOutputAsync("ps aux | grep -v grep | grep EvroBex | awk {'print $1;'} | sort | uniq");
            return users.Trim().Split(Environment.NewLine).Where(p => p != "root");
        }
    }

    public class ServiceInfo
    {
        public string Name { get; set; }
        public int Status { get; set; }
        public int? PID { get; set; }
    }

    public class ProcessInfo
    {
        public int ExitCode { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
