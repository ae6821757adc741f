namespace Brinefen.Agent.DataModels.Interfaces.SyncEngine;

public enum SyncKind
{
    ForcedFull,
    LargeScheduled,
    MediumScheduled,
    SmallScheduled,
    TinyScheduled
}
