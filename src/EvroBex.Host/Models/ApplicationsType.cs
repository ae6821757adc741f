/*
 * Application kinds with fixed numeric values, two of them negative and none set to 5.
 */
namespace EvroBex.Host.Models;

public enum ApplicationsType
{
    Check = -2,
    SetupDevice = -1,
    SelfUpdate = 0,
    Agent = 1,
    Daemon = 2,
    DumpLogs = 3,
    SendMetrics = 4,
    ReportCpuUsage = 6
}
