using System.Diagnostics;
using System.Text.RegularExpressions;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services;

/// <summary>
///     Runs one application of applications.json from ApplicationsRootPath/&lt;Name&gt;-&lt;version&gt; (the newest one)
///     or ApplicationsRootPath/&lt;Name&gt; for standalone ones, restarts it when it crashes
/// </summary>
public class ApplicationHandler : IApplicationHandler
{
    private readonly List<DateTime> _processCrashDates = new();
    private readonly IEnvironment _environment;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly IApplicationVersionInfoExtractService _infoExtractService;
    private readonly ILogger _logger;
    private readonly IProcessTools _processTools;
    private readonly object _sync = new();
    private bool _isProcessStoppedByUs;
    private Process? _process;

    public ApplicationHandler(Application app, ILogger logger, IEnvironment environment, IProcessTools processTools,
        IFileSystemTools fileSystemTools, IApplicationVersionInfoExtractService infoExtractService)
    {
        Application = app;
        _logger = logger;
        _environment = environment;
        _processTools = processTools;
        _fileSystemTools = fileSystemTools;
        _infoExtractService = infoExtractService;
    }

    public event EventHandler? Finished;

    public string Name => Application.Name;

    public Application Application { get; }

    public ApplicationVersionInfo ApplicationInfo
    {
        get
        {
            var appPath = GetActualAppPath();
            var versionInfo = appPath == null ? null : _infoExtractService.ExtractApplicationVersionInfo(appPath);
            return versionInfo ?? new ApplicationVersionInfo { Name = Name, Version = new Version(0, 0, 0) };
        }
    }

    public Task Restart()
    {
        _logger.Information("Going to restart {appName}", Name);
        Stop();
        Start();
        return Task.CompletedTask;
    }

    public void Start()
    {
        lock (_sync)
        {
            StartProcess();
        }
    }

    private void StartProcess()
    {
        var appPath = GetActualAppPath();
        if (appPath == null)
        {
            _logger.Warning("Can't run app {appName}. Bin path is not found", Name);
            return;
        }

        if (_process != null && !_process.HasExited)
        {
            _logger.Warning("Can't run app {appName}. App already running with process {pid}", Name, _process.Id);
            return;
        }

        var markerExists = false;
        var markerPath = Path.Combine(appPath, "ready");
        for (var count = 0; count < 3; count++)
        {
            markerExists = _fileSystemTools.IsFileExists(markerPath);
            if (markerExists)
            {
                break;
            }

            var interval = TimeSpan.FromSeconds(5);
            _logger.Warning("Ready marker is not found at path {markerPath}. Waiting for {interval} sec", markerPath, interval.TotalSeconds);
            Thread.Sleep(interval);
        }

        if (markerExists)
        {
            DeleteOldAppVersions();
        }
        else
        {
            _logger.Warning("Ready marker is not found. Trying to run without it");
        }

        var filePath = Path.Combine(appPath, Application.FileName);
        _logger.Information("Starting application {name} at {path} with args {args}", Name, filePath, Application.Args);

        var process = _processTools.CreateProcess($"\"{filePath}\" {Application.Args}", appPath);
        process.OutputDataReceived += (_, e) => OnOutputReceived(e.Data);
        process.ErrorDataReceived += (_, e) => OnErrorReceived(e.Data);
        process.Exited += ProcessOnExited;
        process.EnableRaisingEvents = true;
        _isProcessStoppedByUs = false;
        _process = process;
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        _logger.Information("Application {name} started with {processId}", Name, process.Id);
    }

    public void Stop()
    {
        lock (_sync)
        {
            StopProcess();
        }
    }

    private void StopProcess()
    {
        try
        {
            _logger.Information("Stopping app {appName}", Name);
            var process = _process;
            if (process == null)
            {
                _logger.Information("Process for app {appName} doesn't exist. Nothing to stop", Name);
                return;
            }

            _isProcessStoppedByUs = true;
            _process = null;
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(3000);
            }

            _logger.Information("App {appName} stopped. Has exited: {exited}, pid: {pid}", Name, process.HasExited, process.Id);
            process.Dispose();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to stop process for app {@appName}", Application);
        }
    }

    private string? GetActualAppPath()
    {
        var maxVersion = GetAllAppVersions().DefaultIfEmpty().Max();
        if (maxVersion != null)
        {
            return GetAppPathByVersion(maxVersion);
        }

        var standalonePath = Path.Combine(_environment.ApplicationsRootPath, Name);
        return _fileSystemTools.IsDirectoryExists(standalonePath) ? standalonePath : null;
    }

    private string GetAppPathByVersion(Version version) => Path.Combine(_environment.ApplicationsRootPath, $"{Name}-{version}");

    private Version[] GetAllAppVersions()
    {
        if (!_fileSystemTools.IsDirectoryExists(_environment.ApplicationsRootPath))
        {
            _logger.Warning("Path {path} doesn't exist", _environment.ApplicationsRootPath);
            return Array.Empty<Version>();
        }

        var pattern = "^" + Regex.Escape(Name) + @"-(\d{1,5}\.\d{1,5}\.\d{1,10}(\.\d{1,10})?)$";
        return _fileSystemTools.GetDirectoriesNamesFromPath(_environment.ApplicationsRootPath)
            .Select(p => Regex.Match(p, pattern))
            .Where(p => p.Success)
            .Select(p => Version.Parse(p.Groups[1].Value))
            .ToArray();
    }

    private void DeleteOldAppVersions()
    {
        foreach (var version in GetAllAppVersions().OrderBy(p => p).SkipLast(1))
        {
            var pathToDelete = GetAppPathByVersion(version);
            try
            {
                _fileSystemTools.DeleteDirectoryIfExist(pathToDelete);
                _logger.Information("Directory {path} with old version was deleted", pathToDelete);
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to delete old version by path {path}", pathToDelete);
            }
        }
    }

    private void OnOutputReceived(string? data)
    {
        if (data != null)
            _logger.Information("[{processName}] => {data}", Name, data);
    }

    private void OnErrorReceived(string? data)
    {
        if (data != null)
            _logger.Warning("ERROR [{processName}] => {data}", Name, data);
    }

    private void ProcessOnExited(object? sender, EventArgs e)
    {
        var process = (Process)sender!;
        if (_isProcessStoppedByUs || process != _process)
        {
            return;
        }

        if (Application.WaitForExit)
        {
            _logger.Information("Application {applicationName} exited with {exitCode}", Name, process.ExitCode);
            Finished?.Invoke(this, EventArgs.Empty);
            return;
        }

        _processCrashDates.Add(DateTime.Now);

        if (_processCrashDates.Count(p => (DateTime.Now - p).TotalSeconds < 60) >= 3)
        {
            _logger.Fatal("Process {applicationName} crashed 3 times during last 60 sec. Aborting to restart", Name);
            Finished?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (_processCrashDates.Count(p => (DateTime.Now - p).TotalHours < 1) >= 20)
        {
            _logger.Fatal("Process {applicationName} crashed 20 times during last hour. Aborting to restart", Name);
            Finished?.Invoke(this, EventArgs.Empty);
            return;
        }

        _logger.Error("Application {applicationName} closed unexpectedly: {exitCode}. Going to restart it after 10 sec",
            Name, process.ExitCode);
        Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ =>
        {
            lock (_sync)
            {
                if (_isProcessStoppedByUs || process != _process)
                    return;

                try
                {
                    StartProcess();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Failed to restart application {applicationName}", Name);
                }
            }
        });
    }
}
