/*
 * Command-line switches that CommandLineParser fills in, which choose the host mode and the
 * updater behaviour.
 */
using CommandLine;
using EvroBex.Host.Models;

namespace EvroBex.Host;

public class Options
{
    [Option('t', "type", Default = ApplicationsType.Check)]
    public ApplicationsType Type { get; set; }

    [Option("pkg-file", Required = false)]
    public string? PkgFile { get; set; }

    [Option('u', "updater", Required = false, Default = false)]
    public bool Updater { get; set; }

    /// <summary>
    /// Nullable, so an absent switch stays null, which differs from an explicit false.
    /// </summary>
    [Option('e', "enable-setup-ui", Required = false, Default = null)]
    public bool? EnableSetupUi { get; set; }
}
