using System.Runtime.InteropServices;
using Serilog;
using EvroBex.Core.Services;

namespace EvroBex.UI.Services;

public class ScreenshotService : IScreenshotService
{
    private readonly ILogger logger;
    private readonly IMacosNativeLib macosNativeLib;

    public ScreenshotService(ILogger logger, IMacosNativeLib macosNativeLib)
    {
        this.logger = logger;
        this.macosNativeLib = macosNativeLib;
    }

    public Task<byte[]> GetScreenshot()
    {
        var pointer = macosNativeLib.CaptureScreen(out var length, out var width, out var height);
        if (pointer == 0)
        {
            logger.Warning("Screen capture failed");
            return Task.FromResult<byte[]>(null);
        }

        try
        {
            var image = new byte[length];
            Marshal.Copy(pointer, image, 0, length);
            logger.Information("Screen captured {width}x{height}, {length} bytes", width, height, length);
            return Task.FromResult(image);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }
}
