/*
 * Two responses: one holds image bytes, the other a screen-recording capability flag.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
    public class ScreenshotResponse
    {
        public byte[] Image {get; set; }
    }

    public class CanRecordScreenResponse
    {
        public bool CanRecordScreen {get; set; }
    }
}
