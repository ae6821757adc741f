/*
 * Uploads a file to the configured pusher URL as a multipart form and reads the JSON reply as a
 * FilePusherResponse. The path overload checks that the file exists, reads all of it into memory
 * and passes the bytes with the bare file name to the byte overload. Failures are logged and
 * returned as null rather than thrown, so callers must check the result.
 */
using Flurl.Http;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services;

public class FilePusher : IFilePusher
{
    private readonly IEndpointConfig endpointConfig;
    private readonly IFileSystemTools fileSystemTools;
    private readonly ILogger logger;

    public FilePusher(ILogger logger, IEndpointConfig endpointConfig, IFileSystemTools fileSystemTools)
    {
        this.logger = logger;
        this.endpointConfig = endpointConfig;
        this.fileSystemTools = fileSystemTools;
    }

    public async Task<FilePusherResponse> Upload(byte[] byteArray, string filename, string? mediaType = null)
    {
        try
        {
            // The stream stays open until the awaited request and reply parsing finish, because
            // disposal happens only at the end of the try block.
            using var ms = new MemoryStream(byteArray);
            return await endpointConfig.FilePusherUrl.PostMultipartAsync(p => p
                .AddFile("fileUpload", ms,
                    filename,
                    mediaType))
                .ReceiveJson<FilePusherResponse>();
        }
        catch (Exception ex)
        {
            logger.FlurlAsWarningOtherwiseError(ex, "Can't upload file to {url}", endpointConfig.FilePusherUrl);
            return null;
        }
    }

    /// <summary>
    ///     Upload file from the local path
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>Upload response, null if failed</returns>
    public async Task<FilePusherResponse> Upload(string filePath)
    {
        try
        {
            // A missing file is not treated as an error: it is logged at information level and
            // null is returned.
            if (!fileSystemTools.IsFileExists(filePath))
            {
                logger.Information("Can't upload file. File doesn't exist on path {path}", filePath);
                return null;
            }

            var byteArray = fileSystemTools.ReadAllBytes(filePath);
            var filename = Path.GetFileName(filePath);
            return await Upload(byteArray, filename);
        }
        catch (Exception ex)
        {
            // The byte overload catches its own request errors, so this catch is reached by
            // failures while reading the file.
            logger.FlurlAsWarningOtherwiseError(ex, "Can't upload file from the path {path}", filePath);
            return null;
        }
    }
}
