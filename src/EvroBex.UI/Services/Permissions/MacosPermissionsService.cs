using System.Runtime.InteropServices;
using EvroBex.Core.Services;

namespace EvroBex.UI.Services.Permissions;

/// <summary>
///     Screen-recording permission of the UI process: asking for a capture is what makes macOS ask the user
/// </summary>
public class MacosPermissionsService : IMacosPermissionsService
{
    public static readonly MacosPermissionsService Default = new(MacosNativeLib.Default);

    private readonly IMacosNativeLib macosNativeLib;

    public MacosPermissionsService(IMacosNativeLib macosNativeLib)
    {
        this.macosNativeLib = macosNativeLib;
    }

    /// <summary>
    ///     The TCC folder can be listed only by a process with full disk access
    /// </summary>
    public Task<bool> IsFullDiskAccessGranted()
    {
        try
        {
            return Task.FromResult(Directory.EnumerateFileSystemEntries("/Library/Application Support/com.apple.TCC").Any());
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    public Task<bool> IsScreenRecordingGranted() => Task.FromResult(macosNativeLib.CanRecordScreen());

    public Task RequestScreenPermissions()
    {
        var pointer = macosNativeLib.CaptureScreen(out _, out _, out _);
        if (pointer != 0)
        {
            Marshal.FreeHGlobal(pointer);
        }

        return Task.CompletedTask;
    }
}
