namespace EvroBex.Core.ServiceHost
{
  /// <summary>
  /// Describes one hosted app, and ApplicationsService gives each entry its own ApplicationHandler.
  /// </summary>
  public class ApplicationInfo
  {
    /// <summary>
    /// Additional args to pass on app start. 
    /// </summary>
    public string CustomArgs { get; set; }

    /// <summary>
    /// Filename with extension
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// App name
    /// </summary>
    public string Name { get; set; }

    public bool WaitForExit { get; set; }
  }
}
