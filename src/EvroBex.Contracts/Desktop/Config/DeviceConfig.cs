namespace EvroBex.Contracts.Desktop.Config
{
    /// <summary>
    /// Device configuration
    /// </summary>
    public class DeviceConfig : IDeviceConfig
    {
        /// <summary>
        /// Device UUID provisioned by Brinefen server when installing
        /// </summary>
        public string DeviceUuid { get; set; }
    }
}
