using CSharpFunctionalExtensions;

namespace EvroBex.Svc.Services;

/// <summary>
///     The work of the sync engine's four syncs, and the time of the last sync the engine's timer counts from
/// </summary>
public interface ISyncService
{
    Task LargeSync();

    Task MediumSync();

    Task SmallSync();

    Task TinySync();

    Result<DateTime> GetLastSyncTime();

    void SetLastSyncTime(DateTime lastSyncTime);
}
