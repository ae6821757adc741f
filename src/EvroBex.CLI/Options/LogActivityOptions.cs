using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This logs an entry on the asset's Recent Activity section
/// </summary>
[Verb("log-activity", HelpText = "This logs an entry on the asset's Recent Activity section")]
public class LogActivityOptions : OptionsBase
{
    public const string Verb = "log-activity";

    /// <summary>
    /// The message of the activity
    /// </summary>
    [Option("message", Required = true)]
    public string Message { get; set; }

    /// <summary>
    /// The event name of the activity
    /// </summary>
    [Option("event-name", Required = true)]
    public string EventName { get; set; }
}
