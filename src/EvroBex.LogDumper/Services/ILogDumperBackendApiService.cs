using System;
using System.Threading.Tasks;

namespace EvroBex.LogDumper.Services
{
    public interface ILogDumperBackendApiService
    {
        Task SendLogDump(DateTime timestamp, string filename, string logContent, DateTime? start = default, DateTime? end = default);
    }
}
