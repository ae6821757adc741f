/*
 * Joins the editable-config and endpoint-config contracts, adding no members.
 */
using EvroBex.Contracts.Desktop.Config;

namespace EvroBex.Core.Config;

public interface IEndpointConfigService : IEditableConfigService, IEndpointConfig
{
}
