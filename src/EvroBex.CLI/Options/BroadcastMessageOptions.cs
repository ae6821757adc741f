using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This sends a Broadcast Message to the asset and optionally logs the activity to the asset's Recent Activity section
/// </summary>
[Verb("broadcast-message",HelpText = "This sends a Broadcast Message to the asset and optionally logs the activity to the asset's Recent Activity section")]
public class BroadcastMessageOptions : OptionsBase
{
    /// <summary>
    /// Keep this equal to the literal in the Verb attribute. The parser matches on the attribute,
    /// so changing only this constant does not rename the command.
    /// </summary>
    public const string Verb = "broadcast-message";

    /// <summary>
    /// The title of the broadcast message
    /// </summary>
    [Option("title", Required = true)]
    public string Title { get; set; }
    
    /// <summary>
    /// The body of the broadcast message
    /// </summary>
    [Option("message", Required = true)]
    public string Message { get; set; }
    
    /// <summary>
    /// Log the Broadcast message as an entry on the asset's Activity Log
    /// </summary>
    [Option("log-activity", Default = false)]
    public bool LogActivity { get; set; }
}
