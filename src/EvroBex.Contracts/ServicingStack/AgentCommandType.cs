
/*
 * Agent command kinds, numbered 0 to 3 in declaration order.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public enum AgentCommandType
    {
        SendMetrics,
        Restart,
        ClearLogs,
        SetIgnoredVersion,
    }
}
