using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This saves a screen capture of the asset's desktop to a file
/// </summary>
[Verb("get-screen-capture", HelpText = "This saves a screen capture of the asset's desktop to a file")]
public class GetScreenCaptureOptions : OptionsBase
{
    public const string Verb = "get-screen-capture";

    /// <summary>
    /// The path of the file to write the capture to
    /// </summary>
    [Option("file-name", Required = true)]
    public string FileName { get; set; }
}
