/*
 * Joins the editable-config and device-config contracts and adds an explicit reload.
 */
using EvroBex.Contracts.Desktop.Config;

namespace EvroBex.Core.Config;

public interface IDeviceConfigService : IEditableConfigService, IDeviceConfig
{
    void Reload();
}
