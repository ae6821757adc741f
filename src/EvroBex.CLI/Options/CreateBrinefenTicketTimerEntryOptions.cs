using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This adds a timer entry to a ticket
/// </summary>
[Verb("create-brinefen-ticket-timer-entry", HelpText = "This adds a timer entry to a ticket")]
public class CreateBrinefenTicketTimerEntryOptions : OptionsBase
{
    public const string Verb = "create-brinefen-ticket-timer-entry";

    /// <summary>
    /// The id or number of the ticket
    /// </summary>
    [Option("ticket-id-or-number", Required = true)]
    public string TicketIdOrNumber { get; set; }

    /// <summary>
    /// The start time of the entry
    /// </summary>
    [Option("start-time", Required = true)]
    public string StartTime { get; set; }

    /// <summary>
    /// The duration of the entry in minutes
    /// </summary>
    [Option("duration-minutes", Required = true)]
    public int DurationMinutes { get; set; }

    /// <summary>
    /// The notes of the entry
    /// </summary>
    [Option("notes", Required = false)]
    public string Notes { get; set; }

    /// <summary>
    /// The id or email of the user the entry is for
    /// </summary>
    [Option("user-id-or-email", Required = false)]
    public string UserIdOrEmail { get; set; }

    /// <summary>
    /// The time is charged
    /// </summary>
    [Option("charge-time", Required = false, Default = false)]
    public bool ChargeTime { get; set; }
}
