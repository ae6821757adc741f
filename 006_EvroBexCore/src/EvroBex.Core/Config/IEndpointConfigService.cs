namespace EvroBex.Core.Config;

public interface IEndpointConfigService : IEditableConfigService, IEndpointConfig
{
}
