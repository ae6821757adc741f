/*
 * Command-line switches; the host chooses its mode from whether pkg-file or self-update-from is
 * set.
 */
using CommandLine;

namespace EvroBex.ServicingStack.Host
{
  public class Options
  {
    [Option('p', "pkg-file", Default = null)]
    public string PkgFile { get; set; }

    [Option('e', "enable-setup-ui")]
    public string EnableSetupUIasString { get; set; }

    public bool EnableSetupUI
    {
      get
      {
        // Missing or unparsable text leaves result false.
        _ = bool.TryParse(EnableSetupUIasString, out var result);
        return result;
      }
    }

    [Option('s', "self-update-from", Default = null)]
    public string SelfUpdate { get; set; }
  }
}
