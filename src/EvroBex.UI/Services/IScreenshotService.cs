namespace EvroBex.UI.Services;

public interface IScreenshotService
{
    /// <summary>The screen as JPEG bytes</summary>
    Task<byte[]> GetScreenshot();
}
