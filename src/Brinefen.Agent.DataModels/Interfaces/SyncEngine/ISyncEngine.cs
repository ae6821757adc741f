namespace Brinefen.Agent.DataModels.Interfaces.SyncEngine;

public interface ISyncEngine
{
    Task QueueSync(SyncKind syncKind);
}
