using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This closes an RMM alert in Brinefen, there can only be one of each alert category per asset, so it will find the correct one. If no alert exists it will exit gracefully. You can also choose to close a ticket generated from the alert
/// </summary>
[Verb("close-rmm-alert",HelpText = "This closes an RMM alert in Brinefen, there can only be one of each alert category per asset, so it will find the correct one. If no alert exists it will exit gracefully. You can also choose to close a ticket generated from the alert")]
public class CloseRmmAlertOptions : OptionsBase
{
    /// <summary>
    /// Keep this equal to the literal in the Verb attribute. The command-line parser reads the
    /// attribute, not this constant, so editing only one of them makes them disagree.
    /// </summary>
    public const string Verb = "close-rmm-alert";
    
    /// <summary>
    /// The category of the alert to close
    /// </summary>
    [Option("category", Required = true)]
    public string Category { get; set; }

    /// <summary>
    /// Any ticket created from the alert will be closed
    /// </summary>
    [Option("close-alert-ticket", Required = false, Default = false)]
    public bool CloseAlertTicket { get; set; }
}
