using EvroBex.Contracts.Desktop.Config;

namespace EvroBex.LogDumper.Models;

public interface ILogDumperConfigService : IEditableConfigService, ILogDumperConfig
{
}
