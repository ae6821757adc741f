/*
 * Groups application entries into six arrays by role; any group may be null.
 */
namespace EvroBex.Host.Models;

public class ApplicationContainer
{
    public Application[]? Agents { get; set; }
    public Application[]? Daemons { get; set; }
    public Application[]? DumpLogs { get; set; }
    public Application[]? SendMetrics { get; set; }
    public Application[]? ReportCpuUsage { get; set; }
    public Application[]? StandAlone { get; set; }
}
