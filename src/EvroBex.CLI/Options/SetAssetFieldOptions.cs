using CommandLine;

namespace EvroBex.CLI.Options;

/// <summary>
/// This sets a custom field of the asset
/// </summary>
[Verb("set-asset-field", HelpText = "This sets a custom field of the asset")]
public class SetAssetFieldOptions : OptionsBase
{
    public const string Verb = "set-asset-field";

    /// <summary>
    /// Exact name of the custom field
    /// </summary>
    [Option("name", Required = true)]
    public string Name { get; set; }

    /// <summary>
    /// Base64 encoded value of the custom field
    /// </summary>
    [Option("value", Required = true)]
    public string Value { get; set; }
}
