/*
 * Keeps one configured application's process running. Start picks the highest app-x.y.z folder
 * under the host path and waits briefly for a ready marker file there. If the marker appears, it
 * deletes older version folders, then launches the configured file from the chosen folder. Stop
 * kills and disposes the current process, and Restart runs Stop then Start. The exit handler
 * relaunches the app after an unexpected exit unless a crash limit is reached; it uses the
 * isProcessStoppedByUs flag and the process field to ignore deliberate exits and exits from
 * replaced processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Serilog;

using EvroBex.Core.Tools;
using EvroBex.Tools;

namespace EvroBex.Core.ServiceHost
{
  public class ApplicationHandler
  {
    /// <summary>
    /// Times of unexpected exits, appended by ProcessOnExited and counted against the 60-second and
    /// one-hour restart limits.
    /// </summary>
    readonly List<DateTime> processCrashDates = new List<DateTime>();

    readonly ApplicationInfo applicationInfo;
    readonly IFileSystemTools fileSystem;
    readonly string hostPath;
    readonly ILogger logger;
    readonly IProcessTools processTools;
    /// <summary>
    /// Set before Kill in Stop and cleared after each launch, so the Exited event of a deliberate
    /// stop does not trigger an automatic relaunch.
    /// </summary>
    bool isProcessStoppedByUs;
    Process process;

    public ApplicationHandler(string hostPath, ApplicationInfo applicationInfo, ILogger logger, IProcessTools processTools, IFileSystemTools fileSystem)
    {
      this.hostPath = hostPath;
      this.applicationInfo = applicationInfo;
      this.logger = logger;
      this.processTools = processTools;
      this.fileSystem = fileSystem;
    }

    /// <summary>
    /// Stop marks the exit as deliberate before killing, so the old process's Exited event does not
    /// start a second copy alongside the one Start launches here.
    /// </summary>
    public void Restart()
    {
      logger.Information("Going to restart {appName}", applicationInfo.Name);
      Stop();
      Start();
    }

    public void Start()
    {
      var appPath = GetActualAppVersionPath();
      if (appPath == null)
      {
        logger.Warning("Can't run app {appName}. Bin path is not found", applicationInfo.Name);
        return;
      }
      var filePath = Path.Combine(appPath, applicationInfo.FileName);
      logger.Information("Starting application {name} at {path} with args {@args}", applicationInfo.Name, filePath, applicationInfo.CustomArgs);

      // A live process means a launch is not needed; Start returns here without touching the
      // marker or old versions.
      if (process != null && !process.HasExited)
      {
        logger.Warning("Can't run app {appName}. App already running with process {pid}", applicationInfo.Name, process.Id);
        return;
      }

      var count = 0;
      bool markerExists = false;
      var markerPath = Path.Combine(appPath, "ready");
      // Checks the marker up to three times and sleeps 5 seconds after each miss, including the
      // third. An absent marker therefore delays the launch by about 15 seconds.
      while (count < 3)
      {
        count++;
        markerExists = fileSystem.IsFileExists(markerPath);
        if (markerExists)
        {
          break;
        }

        TimeSpan interval = TimeSpan.FromSeconds(5);
        logger.Warning("Ready marker is not found at path {markerPath}. Waiting for {interval} sec", markerPath, interval.TotalSeconds);
        Thread.Sleep(interval);
      }

      // Older versions are deleted only when the marker proves the newest folder is complete;
      // otherwise they are kept and the newest folder is run anyway.
      if (markerExists)
      {
        DeleteOldAppVersions();
      }
      else
      {
        logger.Warning("Ready marker is not found. Trying to run without it");
      }

      process?.Dispose();
      // The file path is quoted so folders with spaces stay one argument, and CustomArgs is
      // appended as-is after it.
      process = processTools.CreateNetCoreProcess($"\"{filePath}\" {applicationInfo.CustomArgs}");
      process.ErrorDataReceived += (s, e) => OnErrorReceived(e.Data);
      process.Exited += ProcessOnExited;
      process.EnableRaisingEvents = true;
      process.Start();
      isProcessStoppedByUs = false;
      process.BeginErrorReadLine();
      process.BeginOutputReadLine();
      logger.Information("Application {name} started with {processId}", applicationInfo.Name, process.Id);
      // In WaitForExit mode this call blocks the caller until the app ends, and ProcessOnExited
      // skips relaunching it.
      if (applicationInfo.WaitForExit)
      {
        process.WaitForExit();
      }
    }

    public void Stop()
    {
      try
      {
        logger.Information("Stopping app {appName}", applicationInfo.Name);
        if (process == null)
        {
          logger.Information("Process for app {appName} doesn't exist. Nothing to stop", applicationInfo.Name);
          return;
        }

        isProcessStoppedByUs = true;
        process.Kill();

        try
        {
          var count = 0;
          // After Kill, waits at most three times for one second each while the process is still
          // alive; HasExited below decides which outcome is logged.
          while (!process.HasExited && count++ < 3)
          {
            process.WaitForExit(1000);
          }
        }
        catch (InvalidOperationException)
        {
          /// ignoring it to be able to dispose it
        }

        if (process.HasExited)
        {
          logger.Information(
             "App {appName} stopped. Has exited: {exited}. ExitCode: {status}, pid: {pid}", applicationInfo.Name,
              process.HasExited, process.ExitCode, process.Id);
        }
        else
        {
          logger.Error(
            "App {appName} hasn't been stopped stopped. Has exited: {exited}. pid: {pid}",
            applicationInfo.Name, process.HasExited, process.Id);
        }

        ActionExtensions.SafeInvoke(() => { process.Dispose(); });

        // Clearing the field lets a later Start launch a fresh process and makes a repeated Stop a
        // logged no-op.
        process = null;
      }
      catch (Exception e)
      {
        logger.Error(e, "Failed to stop process for app {@appName}", applicationInfo);
      }
    }

    void DeleteOldAppVersions()
    {
      try
      {
        Version[] listOfAllAppVersions = GetListOfAllAppVersions();
        if (listOfAllAppVersions == null || listOfAllAppVersions.Length <= 1)
        {
          logger.Information("No old versions to delete in {path}", hostPath);
          return;
        }

        // Sorting ascending and skipping the last keeps only the highest version. For example,
        // folders app-1.2.0, app-1.9.5 and app-1.10.0 sort by numeric parts, so 1.2.0 and 1.9.5
        // are deleted and 1.10.0 stays.
        foreach (Version version in listOfAllAppVersions.OrderBy(p => p).SkipLast(1))
        {
          string pathToDelete = GetAppPathByVersion(version);

          try
          {
            fileSystem.DeleteDirectoryIfExist(pathToDelete);
            logger.Information("Directory {path} with old version was deleted", pathToDelete);
          }
          catch (Exception e)
          {
            logger.Warning(e, "Failed to delete old version by path {path}", pathToDelete);
          }
        }
      }
      catch (Exception e)
      {
        logger.Warning(e, "Failed to delete old versions of applications");
      }
    }

    string GetActualAppVersionPath()
    {
      Version[] listOfAllAppVersions = GetListOfAllAppVersions();
      if (listOfAllAppVersions == null)
      {
        return null;
      }

      // The list is never empty here, because GetListOfAllAppVersions returns null instead of an
      // empty array. Max compares parts numerically, so 1.10.0 beats 1.9.5.
      Version maxVersion = listOfAllAppVersions.Max();
      string binPath = GetAppPathByVersion(maxVersion);

      logger.Information("Version path detected as {versionPath}", binPath);

      return binPath;
    }

    string GetAppPathByVersion(Version version) { return Path.Combine(hostPath, $"app-{version}"); }

    Version[] GetListOfAllAppVersions()
    {
      logger.Information("Looking for version storage at {pahToSearch}", hostPath);
      if (!fileSystem.IsDirectoryExists(hostPath))
      {
        logger.Fatal("Path {path} doesn't exist. Looking for current host path", hostPath);
        return null;
      }

      string[] folders = fileSystem.GetDirectoriesNamesFromPath(hostPath);
      Version[] availableVersions = folders.Select(p =>
      {
        // The pattern is not anchored, so a folder name containing one app-x.y.z match anywhere
        // counts. Names with no match or with two matches are dropped. A build part above
        // Int32.MaxValue makes Version.Parse throw out of this method.
        var mc = Regex.Matches(p, @"app\-(\d{1,3}\.\d{1,3}\.\d{1,10})");
        if (mc.Count != 1)
        {
          return null;
        }

        return mc[0].Groups[1].Value;
      }).Where(p => !string.IsNullOrEmpty(p)).Select(Version.Parse).ToArray();

      if (availableVersions.Length == 0)
      {
        logger.Fatal("No app versions are found in host path {path}. Found dirs are: {dirs}", hostPath, folders);
        return null;
      }

      return availableVersions;
    }

    void OnErrorReceived(string data) { logger.Warning("ERROR [{processName}] => {data}", applicationInfo.Name, data); }
    void ProcessOnExited(object sender, EventArgs e)
    {
      // A sender other than the current process is an exit from a process already replaced by
      // Start or cleared by Stop.
      if (isProcessStoppedByUs || applicationInfo.WaitForExit || sender != process)
      {
        return;
      }

      processCrashDates.Add(DateTime.Now);

      // The exit just recorded counts too, so this third exit within 60 seconds stops relaunching;
      // the hourly check below stops at the twentieth.
      if (processCrashDates.Count(p => (DateTime.Now - p).TotalSeconds < 60) >= 3)
      {
        logger.Fatal("Process crashed 3 times during last 60 sec. Aborting to restart");
        return;
      }

      if (processCrashDates.Count(p => (DateTime.Now - p).TotalHours < 1) >= 20)
      {
        logger.Fatal("Process crashed 20 times during last hour. Aborting to restart");
        return;
      }

      logger.Error(
        "Application {applicationName} closed unexpectedly: {exitCode}. Going to restart it after 10 sec",
        applicationInfo.Name, process.ExitCode);
      Thread.Sleep(TimeSpan.FromSeconds(10));
      Start();
    }
  }
}
