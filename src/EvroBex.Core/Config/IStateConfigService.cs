/*
 * Joins the editable-config and state-config contracts, adding no members.
 */
using EvroBex.Contracts.Desktop.Config;

namespace EvroBex.Core.Config;

public interface IStateConfigService : IEditableConfigService, IStateConfig
{
}
