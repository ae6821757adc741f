using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This sends an email
/// </summary>
[Verb("send-email", HelpText = "This sends an email")]
public class SendEmailOptions : OptionsBase
{
    public const string Verb = "send-email";

    /// <summary>
    /// The address to send the email to
    /// </summary>
    [Option("to", Required = true)]
    public string To { get; set; }

    /// <summary>
    /// The subject of the email
    /// </summary>
    [Option("subject", Required = true)]
    public string Subject { get; set; }

    /// <summary>
    /// The body of the email
    /// </summary>
    [Option("body", Required = true)]
    public string Body { get; set; }
}
