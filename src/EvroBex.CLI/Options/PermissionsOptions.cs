using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This shows whether full disk access and screen recording are granted
/// </summary>
[Verb("permissions", HelpText = "This shows whether full disk access and screen recording are granted")]
public class PermissionsOptions : OptionsBase
{
    public const string Verb = "permissions";

    /// <summary>
    /// Ask the user to grant the permissions
    /// </summary>
    [Option("show-dialog", Required = false, Default = false)]
    public bool ShowDialog { get; set; }
}
