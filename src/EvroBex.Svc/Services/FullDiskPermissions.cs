/*
 * Answers desktop permission requests about macOS Full Disk Access. Invoke handles the two listed
 * message types. A check replies with a Permissions object holding only FullDiskAccess, and a
 * request opens the system privacy settings pane without replying.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services;

public class FullDiskPermissions : IDesktopMessageHandler, IFullDiskPermissions
{
    private readonly ILogger _logger;
    private readonly IProcessTools _processTools;
    private readonly IFileSystemTools _fileSystemTools;

    /// <summary>
    /// Counts unexpected failures so that only every tenth one is logged.
    /// </summary>
    private int _errors;

    public FullDiskPermissions(
        ILogger logger,
        IProcessTools processTools,
        IFileSystemTools fileSystemTools)
    {
        _logger = logger;
        _processTools = processTools;
        _fileSystemTools = fileSystemTools;
    }

    public DesktopMessageTypes[] MessageTypes => new[] { DesktopMessageTypes.CheckPermissions, DesktopMessageTypes.RequestFullDiskPermissions };

    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        switch (message.Type)
        {
            case DesktopMessageTypes.CheckPermissions:
                bool granted = IsFullDiskAccessGranted();
                var permissions = new Permissions
                {
                    FullDiskAccess = granted,
                };
                await connection.SendMessageSafe(DesktopMessageTypes.CheckPermissions, permissions, message.MessageId);
                break;
            case DesktopMessageTypes.RequestFullDiskPermissions:
                await RequestFullDiskPermissions();
                break;
        }
    }

    public bool IsFullDiskAccessGranted()
    {
        try
        {
            // Access is inferred from listing a protected system folder, and any file found there
            // counts as granted.
            string[] files = _fileSystemTools.GetFilesFromDir(@"/Library/Application Support/com.apple.TCC");
            return files.Length > 0;
        }
        catch (IOException)
        {
        }
        catch (Exception ex)
        {
            // Because of the post-increment, counts 0, 10 and 20 log while 1 to 9 do not. An
            // IOException above skips both logging and counting.
            if (_errors++ % 10 == 0) _logger.Warning(ex, "Failed to check full disk access permissions");
        }

        return false;
    }

    public async Task RequestFullDiskPermissions()
    {
        // Opens the all-files privacy pane through a launched process, and its output is not used.
        await _processTools.CreateProcessAndGetOutputAsync("open 'x-apple.systempreferences:com.apple.preference.security?Privacy_AllFiles'", null, null, false);
    }
}
