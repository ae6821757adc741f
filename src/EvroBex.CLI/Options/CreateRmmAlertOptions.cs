using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This creates an alert in Brinefen and triggers the "New RMM Alert" in the Notification Center - automatically de-duping per asset
/// </summary>
[Verb("rmm-alert",HelpText = "This creates an alert in Brinefen and triggers the \"New RMM Alert\" in the Notification Center - automatically de-duping per asset")]
public class CreateRmmAlertOptions : OptionsBase
{
    /// <summary>
    /// Keep this equal to the Verb attribute's literal. The parser matches on the attribute, so
    /// changing only this constant does not rename the command.
    /// </summary>
    public const string Verb = "rmm-alert";
    
    /// <summary>
    /// The category of the alert
    /// </summary>
    [Option("category", Required = true)]
    public string Category { get; set; }
 
    /// <summary>
    /// The details of the alert
    /// </summary>
    [Option("body", Required = true)]
    public string Body { get; set; }
}
