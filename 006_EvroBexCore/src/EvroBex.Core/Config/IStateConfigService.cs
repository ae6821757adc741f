namespace EvroBex.Core.Config;

public interface IStateConfigService : IEditableConfigService, IStateConfig
{
}
