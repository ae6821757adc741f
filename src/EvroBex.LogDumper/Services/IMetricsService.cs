using System.Threading.Tasks;

namespace EvroBex.LogDumper.Services;

public interface IMetricsService
{
    Task SendMetrics();
}
