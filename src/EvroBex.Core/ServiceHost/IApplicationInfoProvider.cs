/*
 * Supplies hosted application settings, optionally limited to the app named by App.
 */
namespace EvroBex.Core.ServiceHost
{
  public interface IApplicationInfoProvider
  {
    ApplicationInfo[] GetHostedApplications();
    string App { get; }
  }
}
