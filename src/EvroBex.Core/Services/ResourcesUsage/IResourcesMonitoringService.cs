/*
 * Declares a single asynchronous Initialize entry point and no other members.
 */
using System.Threading.Tasks;

namespace EvroBex.Core.Services.ResourcesUsage
{
    public interface IResourcesMonitoringService
    {
        Task Initialize();
    }
}
