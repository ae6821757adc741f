using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This uploads a file to the asset's Files section
/// </summary>
[Verb("upload-file", HelpText = "This uploads a file to the asset's Files section")]
public class UploadFileOptions : OptionsBase
{
    public const string Verb = "upload-file";

    /// <summary>
    /// The path of the file to upload
    /// </summary>
    [Option("file-path", Required = true)]
    public string FilePath { get; set; }
}
