using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This displays the version of the installed agent
/// </summary>
[Verb("version", HelpText = "This displays the version of the installed agent")]
public class VersionOptions : OptionsBase
{
    public const string Verb = "version";

    /// <summary>
    /// Show the version of every installed application
    /// </summary>
    [Option("verbose", Required = false, Default = false)]
    public bool Verbose { get; set; }
}
