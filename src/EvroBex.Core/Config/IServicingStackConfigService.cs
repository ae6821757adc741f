/*
 * Joins the editable-config and servicing-stack contracts, adding the settings file path.
 */
using EvroBex.Contracts.Desktop.Config;

namespace EvroBex.Core.Config;

public interface IServicingStackConfigService : IEditableConfigService, IServicingStackConfig
{
    string Path { get; }
}
