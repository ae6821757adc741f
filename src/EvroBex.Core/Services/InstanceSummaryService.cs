using System.Net.Http;
using System.Text.Json;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Serilog;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services;

public class InstanceSummaryService : IInstanceSummaryService
{
    private readonly IDeviceConfig deviceConfig;
    private readonly IEndpointConfig endpointsConfig;
    private readonly IEnvironment environment;
    private readonly IFileSystemTools fileSystemTools;
    private readonly string instanceSummaryFilePath;
    private readonly ILogger logger;

    /// <summary>
    /// Used only for the API response: null members are skipped and unknown JSON members are
    /// ignored instead of failing the read. The local file is read and written with
    /// System.Text.Json instead.
    /// </summary>
    private readonly NewtonsoftJsonSerializer newtonsoftJsonSerializer = new(new Newtonsoft.Json.JsonSerializerSettings
    {
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
        MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
    });

    /// <summary>
    /// Allows one loader at a time; it is taken in GetInstanceSummary and always released in that
    /// method's finally block.
    /// </summary>
    private readonly SemaphoreSlim getInstanceSummarySemaphore = new(1, 1);
    /// <summary>
    /// Cached result; stays null until a load succeeds, either from the API or from the saved file.
    /// </summary>
    private InstanceSummary instanceSummary;

    public InstanceSummaryService(ILogger logger,
        IEnvironment environment,
        IDeviceConfig deviceConfig,
        IEndpointConfig endpointsConfig,
        IFileSystemTools fileSystemTools)
    {
        this.logger = logger;
        this.environment = environment;
        this.deviceConfig = deviceConfig;
        this.endpointsConfig = endpointsConfig;
        this.fileSystemTools = fileSystemTools;
        instanceSummaryFilePath = Path.Combine(environment.SettingsPath, "InstanceSummary.json");
    }

    public async Task<InstanceSummary> GetInstanceSummary(bool forceReload = false)
    {
        if (instanceSummary != null && !forceReload) return instanceSummary;
        await getInstanceSummarySemaphore.WaitAsync();
        try
        {
            // Checked again after waiting, because another caller may have finished loading while
            // this one waited on the semaphore.
            if (instanceSummary != null && !forceReload) return instanceSummary;
            // The saved copy is read before the request so it can serve both as the fallback and
            // as the source of old icon and logo URLs.
            var prevInstanceSummary = await LoadInstanceSummaryFromFile();
            try
            {
                // The device is identified by its UUID query parameter, and the whole body is read
                // before parsing.
                var loadedInstanceSummary = await endpointsConfig.ApiUrl.AppendPathSegment("device_api/sync_device")
                    .ConfigureRequest(p => p.JsonSerializer = newtonsoftJsonSerializer)
                    .SetQueryParam("device_uuid", deviceConfig.DeviceUuid)
                    .GetAsync(completionOption: HttpCompletionOption.ResponseContentRead)
                    .ReceiveJson<InstanceSummary>();
                logger.Information("Loaded device options from {@deviceOptions}", loadedInstanceSummary);
                await SetLocalPathsForDownloadedFiles(loadedInstanceSummary);
                await SetLocalPathForIcon(loadedInstanceSummary, prevInstanceSummary);
                await SetLocalPathForLogo(loadedInstanceSummary, prevInstanceSummary);
                instanceSummary = loadedInstanceSummary;
                await SaveInstanceSummaryToFile();
                return instanceSummary;
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to get Instance Summary from API");
                // With no saved copy there is nothing to fall back to, so the original exception
                // propagates; the finally block still releases the semaphore.
                if (prevInstanceSummary == null) throw;
            }

            // Caches the saved copy, so later calls skip the network until forceReload is passed.
            return instanceSummary = prevInstanceSummary;
        }
        finally
        {
            getInstanceSummarySemaphore.Release();
        }
    }

    private async Task<string> DownloadFile(string url, string to)
    {
        var uri = new Uri(url);
        if (uri.Scheme == "file") return url;
        var filename = await FlurlTools.GetDownloadedFileName(uri);
        if (string.IsNullOrWhiteSpace(filename))
            throw new BrinefenException($"Could not resolve a filename to download from {url}");
        var path = Path.Combine(to, filename);
        // Rejects a resolved name that would leave the folder, for example one containing ..
        // segments or an absolute path.
        if (!IsPathInsideFolder(path, to))
            throw new BrinefenException($"Resolved filename from {url} points outside of the download folder");
        var modifiedUrl = $"file://{path}" + uri.Query;
        if (fileSystemTools.IsDirectoryExists(path) || fileSystemTools.IsFileExists(path)) return modifiedUrl;

        var directory = Path.GetDirectoryName(path);
        await uri.ToString()
            .DownloadFileAsync(directory, path);
        return modifiedUrl;
    }

    /// <summary>
    /// Compares fully resolved paths after adding a trailing separator to the folder, so /r2/x is
    /// not taken as inside /r, because /r/ is not a prefix of /r2/x. An empty folder means the
    /// current directory, and the comparison is ordinal, so it is case-sensitive.
    /// </summary>
    private static bool IsPathInsideFolder(string path, string folder)
    {
        var fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            fullFolder += Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullFolder, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any failure, including a missing file or invalid JSON, is logged at debug level and gives
    /// null, so a first run simply has no fallback.
    /// </summary>
    private async Task<InstanceSummary> LoadInstanceSummaryFromFile()
    {
        try
        {
            var fileContent = await fileSystemTools.ReadAllTextAsync(instanceSummaryFilePath);
            var loaded = JsonSerializer.Deserialize<InstanceSummary>(fileContent);
            logger.Information("Loaded instance summary from the file {path}", instanceSummaryFilePath);
            return loaded;
        }
        catch (Exception ex)
        {
            logger.Debug(ex, "Can't load saved instance summary");
            return null;
        }
    }

    private async Task SaveInstanceSummaryToFile()
    {
        // Nothing is written while no summary is cached.
        if (instanceSummary == null) return;
        await ActionExtensions.SafeInvokeAsync(async () =>
        {
            var fileContent = JsonSerializer.Serialize(instanceSummary);
            await fileSystemTools.WriteAllTextAsync(instanceSummaryFilePath, fileContent, true);
            logger.Information("Saved instance summary to the file {path}", instanceSummaryFilePath);
        }, $"Save instance summary to the file {instanceSummaryFilePath}");
    }

    private async Task SetLocalPathForIcon(InstanceSummary newInstanceSummary, InstanceSummary prevInstanceSummary)
    {
        if (newInstanceSummary?.Shop == null) return;
        if (string.IsNullOrWhiteSpace(newInstanceSummary.Shop.BrandingIcon))
        {
            logger.Warning("Url for branding icon is empty");
        }
        else
        {
            try
            {
                newInstanceSummary.Shop.BrandingIcon = await DownloadFile(newInstanceSummary.Shop.BrandingIcon,
                    environment.ResourcesPath);
                // Returning here skips the fallback to the saved summary.
                return;
            }
            catch (Exception ex)
            {
                logger.FlurlAsWarningOtherwiseError(ex, "Failed to download branding icon from the url {url}",
                    newInstanceSummary.Shop.BrandingIcon);
            }
        }

        if (string.IsNullOrWhiteSpace(prevInstanceSummary?.Shop?.BrandingIcon))
        {
            logger.Warning("Saved instance summary to take icon from is not loaded");
            return;
        }

        try
        {
            newInstanceSummary.Shop.BrandingIcon = await DownloadFile(prevInstanceSummary.Shop.BrandingIcon,
                environment.ResourcesPath);
            logger.Warning("Used branding icon from the saved instance summary");
        }
        catch (Exception ex)
        {
            logger.FlurlAsWarningOtherwiseError(ex,
                "Failed to download branding icon from the saved instance summary with url {url}",
                prevInstanceSummary.Shop.BrandingIcon);
        }
    }

    /// <summary>
    /// Follows the same new-then-saved fallback as SetLocalPathForIcon, applied to BrandingLogo.
    /// </summary>
    private async Task SetLocalPathForLogo(InstanceSummary newInstanceSummary, InstanceSummary prevInstanceSummary)
    {
        if (newInstanceSummary?.Shop == null) return;
        if (string.IsNullOrWhiteSpace(newInstanceSummary.Shop.BrandingLogo))
        {
            logger.Warning("Url for branding logo is empty");
        }
        else
        {
            try
            {
                newInstanceSummary.Shop.BrandingLogo = await DownloadFile(newInstanceSummary.Shop.BrandingLogo,
                    environment.ResourcesPath);
                return;
            }
            catch (Exception ex)
            {
                logger.FlurlAsWarningOtherwiseError(ex, "Failed to download branding logo from the url {url}",
                    newInstanceSummary.Shop.BrandingLogo);
            }
        }

        if (string.IsNullOrWhiteSpace(prevInstanceSummary?.Shop?.BrandingLogo))
        {
            logger.Warning("Saved instance summary to take logo from is not loaded");
            return;
        }

        try
        {
            newInstanceSummary.Shop.BrandingLogo = await DownloadFile(prevInstanceSummary.Shop.BrandingLogo,
                environment.ResourcesPath);
            logger.Warning("Used branding logo from the saved instance summary");
        }
        catch (Exception ex)
        {
            logger.FlurlAsWarningOtherwiseError(ex,
                "Failed to download branding logo from the saved instance summary with url {url}",
                prevInstanceSummary.Shop.BrandingLogo);
        }
    }

    private async Task SetLocalPathsForDownloadedFiles(InstanceSummary summary)
    {
        if (summary == null) return;
        var systemTrayItems =
            summary.Device?.BrinefenOptionStorage?.SystemTrayMenuItems ?? new List<SystemTrayMenuItem>();

        foreach (var menuItem in systemTrayItems)
        {
            if (menuItem.MenuType != "file") continue;
            await ActionExtensions.SafeInvokeAsync(async () =>
            {
                return menuItem.URL = await DownloadFile(menuItem.URL, environment.DownloadPath);
            }, $"Download file from {menuItem.Title}", true);
        }
    }
}
