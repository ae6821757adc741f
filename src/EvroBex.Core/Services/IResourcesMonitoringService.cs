/*
 * Single entry point that starts resource monitoring, awaited by the caller.
 */
namespace EvroBex.Core.Services;

public interface IResourcesMonitoringService
{
    Task Initialize();
}
