using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This displays a popup message on the asset's desktop
/// </summary>
[Verb("display-alert", HelpText = "This displays a popup message on the asset's desktop")]
public class DisplayAlertOptions : OptionsBase
{
    public const string Verb = "display-alert";

    /// <summary>
    /// The message to display
    /// </summary>
    [Option("message", Required = true)]
    public string Message { get; set; }
}
