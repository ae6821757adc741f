namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    /// <summary>
    /// Message for CLI to upload screenshot to alerts endpoint
    /// </summary>
    public class GetScreenCapture
    {
        /// <summary>
        /// File name to use for the uploaded screenshot.
        /// </summary>
        public string FileName { get; set; }
    }
}
