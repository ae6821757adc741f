namespace EvroBex.Contracts.Desktop.Messages
{
    /// <summary>
    /// Command to Brinefen Helper to restart host process
    /// </summary>
    public class RestartHostAppMessage
    {
        /// <summary>
        /// App to restart name
        /// </summary>
        public string AppName { get; set; }
    }
}
