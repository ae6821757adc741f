/*
 * Exposes one read-only device uuid string.
 */
namespace EvroBex.Contracts.Desktop.Config
{
    public interface IDeviceConfig
    {
        string DeviceUuid { get; }
    }

}
