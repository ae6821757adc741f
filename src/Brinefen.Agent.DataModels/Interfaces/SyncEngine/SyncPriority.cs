namespace Brinefen.Agent.DataModels.Interfaces.SyncEngine;

/// <summary>
///     Priorities of the sync timer's callbacks: of the callbacks due at one tick only those of the highest priority
///     fire, the others are postponed to their next period (so a larger sync stands for the smaller ones due with it)
/// </summary>
public static class SyncPriority
{
    public const int Low = 0;
    public const int Medium = 1;
    public const int High = 2;
}
