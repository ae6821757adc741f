using CommandLine;

namespace EvroBex.Svc.Host
{
  /// <summary>
  /// Args used by CommandLine parser.
  /// </summary>
  public class Options
  {
    /// <summary>
    /// Stays null when neither -a nor --app is given on the command line.
    /// </summary>
    [Option('a', "app", Default = null)]
    public string App { 
			get;
			set; 
		}

    public string  Filename { 
			get;
			set;
		}
  }
}
