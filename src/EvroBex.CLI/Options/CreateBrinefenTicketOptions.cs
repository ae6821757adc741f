using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This creates a ticket for the asset's customer
/// </summary>
[Verb("create-brinefen-ticket", HelpText = "This creates a ticket for the asset's customer")]
public class CreateBrinefenTicketOptions : OptionsBase
{
    public const string Verb = "create-brinefen-ticket";

    /// <summary>
    /// The subject of the ticket
    /// </summary>
    [Option("subject", Required = true)]
    public string Subject { get; set; }

    /// <summary>
    /// The issue type of the ticket
    /// </summary>
    [Option("issue-type", Required = false)]
    public string IssueType { get; set; }

    /// <summary>
    /// The status of the ticket
    /// </summary>
    [Option("status", Required = false, Default = "New")]
    public string Status { get; set; }
}
