namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    /// <summary>
    /// Carries only the path, not the file contents.
    /// </summary>
    public class UploadFile
    {
        /// <summary>
        /// The full path of the file to be uploaded
        /// </summary>
        public string FilePath { get; set; }
    }
}
