namespace EvroBex.CLI.Options;

/// <summary>
/// The options of every verb that EvroBex.CLI runs
/// </summary>
public abstract class OptionsBase
{
}
