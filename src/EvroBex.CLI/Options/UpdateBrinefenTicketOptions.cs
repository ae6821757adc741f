using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This updates a ticket
/// </summary>
[Verb("update-brinefen-ticket", HelpText = "This updates a ticket")]
public class UpdateBrinefenTicketOptions : OptionsBase
{
    public const string Verb = "update-brinefen-ticket";

    /// <summary>
    /// The id or number of the ticket
    /// </summary>
    [Option("ticket-id-or-number", Required = true)]
    public string TicketIdOrNumber { get; set; }

    /// <summary>
    /// The new status of the ticket
    /// </summary>
    [Option("status", Required = false)]
    public string Status { get; set; }

    /// <summary>
    /// The name of a custom field of the ticket to set
    /// </summary>
    [Option("custom-field-name", Required = false)]
    public string CustomFieldName { get; set; }

    /// <summary>
    /// The value of that custom field
    /// </summary>
    [Option("custom-field-value", Required = false)]
    public string CustomFieldValue { get; set; }
}
