/*
 * Plain data for one application entry: launch file, arguments, exit-wait and install flags, and
 * optional executables.
 */
namespace EvroBex.Host.Models;


public class Application
{
    public string Name { get; set; }
    public string FileName { get; set; }
    public string Args { get; set; }
    public bool WaitForExit { get; set; }
    public bool NotInstallable { get; set; }
    public string[]? Executables { get; set; }
}
