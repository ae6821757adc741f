namespace EvroBex.Svc.Services;

/// <summary>
///     Periodic work of the service: the sync engine and the jobs its syncs run
/// </summary>
public interface ISchedulerService
{
    Task Initialize();

    Task ForceFullSync();
}
