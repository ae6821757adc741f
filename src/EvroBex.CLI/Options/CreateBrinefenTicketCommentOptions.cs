using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This adds a comment to a ticket
/// </summary>
[Verb("create-brinefen-ticket-comment", HelpText = "This adds a comment to a ticket")]
public class CreateBrinefenTicketCommentOptions : OptionsBase
{
    public const string Verb = "create-brinefen-ticket-comment";

    /// <summary>
    /// The id or number of the ticket
    /// </summary>
    [Option("ticket-id-or-number", Required = true)]
    public string TicketIdOrNumber { get; set; }

    /// <summary>
    /// The subject of the comment
    /// </summary>
    [Option("subject", Required = true)]
    public string Subject { get; set; }

    /// <summary>
    /// The body of the comment
    /// </summary>
    [Option("body", Required = true)]
    public string Body { get; set; }

    /// <summary>
    /// The comment is hidden from the customer
    /// </summary>
    [Option("hidden", Required = false, Default = false)]
    public bool Hidden { get; set; }

    /// <summary>
    /// No notification email is sent for the comment
    /// </summary>
    [Option("do-not-email", Required = false, Default = false)]
    public bool DoNotEmail { get; set; }
}
