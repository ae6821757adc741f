/*
 * Installs a host updater from a zip archive and hands control to a system service. UpdateHost
 * unpacks the archive into the updater folder and makes its binary executable. It then runs the
 * binary in check mode and continues only if the output is success. After that it copies the
 * service definition into the system launch daemons folder and asks for the service to start. Any
 * failure is logged, and UpdateHost returns false instead of throwing.
 */
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Flurl;
using Flurl.Http;

using Serilog;

using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Tools;
using EvroBex.Tools;

using ClientMetadata = EvroBex.Contracts.ServicingStack.ClientMetadata;
using IEnvironment = EvroBex.Contracts.Desktop.IEnvironment;

namespace EvroBex.Core.ServiceHost
{
  public class HostUpdater
  {
    private const string HostSelfUpdateServiceName = "com.callator.host.updater";
    readonly string[] legacyServiceNames = { "com.callator.servicingstack.host", "com.callator.logdumper.host", "com.callator.svc.host", "com.callator.ui.host" };
    readonly ILogger logger;
    readonly IEndpointConfig endpointConfig;
    readonly IEnvironment environment;
    readonly IProcessTools processTools;
    readonly IFileSystemTools fileSystemTools;

    public HostUpdater(ILogger logger, IEnvironment environment, IProcessTools processTools, IEndpointConfig endpointConfig, IFileSystemTools fileSystemTools)
    {
      this.logger = logger;
      this.environment = environment;
      this.processTools = processTools;
      this.endpointConfig = endpointConfig;
      this.fileSystemTools = fileSystemTools;
    }

    /// <summary>
    /// The steps must run in this order, because the check needs the unpacked, executable binary,
    /// and the service start needs the copied definition file.
    /// </summary>
    public async Task<bool> UpdateHost(string hostArchivePath)
    {
      try
      {
        await UnpackHostUpdater(hostArchivePath);
        if (!EnsureHostUpdaterWorks())
        {
          logger.Warning("Host updater is not in the work state");

          return false;
        }

        CopyUpdateServicePlist();
        StartSelfUpdateService();
        return true;
      }
      catch (Exception e)
      {
        logger.Fatal(e, "Failed to recover Brinefen");
        return false;
      }
    }

    private async Task<string> DownloadHostApp()
    {
      string appInfoUrl = endpointConfig.UpdateServerUrl.AppendPathSegment("api/v2/macos");
      ClientMetadata metadata = await appInfoUrl.GetJsonAsync<ClientMetadata>();

      string hostUrl = metadata.Applications.FirstOrDefault(p => p.Name == "host")?.AppUrl;

      if (string.IsNullOrEmpty(hostUrl))
      {
        throw new Exception("Can't find host app URL in update server response.");
      }

      logger.Information("Downloading host from {hostUrl}", hostUrl);
      var hostPath = await hostUrl.DownloadFileAsync(this.environment.DownloadPath);
      logger.Information("Host downloaded to {hostPath}", hostPath);
      return hostPath;
    }

    private void CopyUpdateServicePlist()
    {
      // The service definition ships inside the host application's meta folder and overwrites any
      // existing copy in the system folder.
      string pathFrom = Path.Combine(environment.HostApplicationPath, "meta", "com.callator.host.updater.plist");
      string pathTo = Path.Combine("/", "Library", "LaunchDaemons", "com.callator.host.updater.plist");
      fileSystemTools.CopyFile(pathFrom, pathTo, true);
    }

    private bool EnsureHostUpdaterWorks()
    {
      try
      {
        string binaryPath = GetHostUpdaterBinaryTargetPath();

        // Surrounding whitespace is trimmed before the comparison, so output "success\n" passes
        // but any other text fails the check.
        string output = processTools.CreateProcessAndGetOutput($"\"{binaryPath}\" --type Check").Trim();

        var works = output == "success";
        if (!works)
        {
          logger.Warning("Host updater is not in work state: output - {output}", output);
        }

        return works;
      }
      catch (Exception e)
      {
        logger.Error(e, "Failed to check that Host updater is in the work state");
        return false;
      }
    }

    private void StartSelfUpdateService()
    {
      // A false result becomes an exception, which UpdateHost catches and turns into a false
      // return.
      if (!processTools.EnsureServiceStarted(HostSelfUpdateServiceName))
      {
        throw new BrinefenException("Failed to start Host self update service");
      }
    }

    private async Task UnpackHostUpdater(string hostPath)
    {
      logger.Information("Unpacking host updater from {path}", hostPath);
      string hostUpdaterFolderTargetPath = GetHostUpdaterFolderTargetPath();
      fileSystemTools.ExtractZipArchiveToDirectory(hostPath, hostUpdaterFolderTargetPath, true);

      string binaryPath = GetHostUpdaterBinaryTargetPath();
      // The archive contents are replaced with overwrite enabled; mode 755 lets the binary run for
      // the check that follows.
      await processTools.ChmodToPathAsync(binaryPath, "755");
    }

    private string GetHostUpdaterFolderTargetPath() { return Path.Combine(this.environment.ApplicationsRootPath, "updater"); }
    private string GetHostUpdaterBinaryTargetPath() { return Path.Combine(GetHostUpdaterFolderTargetPath(), "EvroBex.Host"); }
  }
}
