/*
 * One software summary entry: boot volume, kernel and OS versions, host name and uptime, plus a
 * nested physical drive object, all values kept as strings.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPSoftwareDataType
    {
        [JsonProperty("boot_volume")]
        public string BootVolume { get; set; }

        [JsonProperty("kernel_version")]
        public string KernelVersion { get; set; }

        [JsonProperty("local_host_name")]
        public string LocalHostName { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [JsonProperty("physical_drive")]
        public PhysicalDriveStruct PhysicalDrive { get; set; }

        [JsonProperty("uptime")]
        public string Uptime { get; set; }

        /// <summary>
        /// Has the same JSON keys as SPStorageDataType.PhysicalDriveImpl but is a separate class,
        /// so a key added to one is not picked up by the other; IsInternalDisk stays a string
        /// rather than a bool.
        /// </summary>
        public class PhysicalDriveStruct
        {
            [JsonProperty("device_name")]
            public string DeviceName { get; set; }

            [JsonProperty("is_internal_disk")]
            public string IsInternalDisk { get; set; }

            [JsonProperty("media_name")]
            public string MediaName { get; set; }

            [JsonProperty("medium_type")]
            public string MediumType { get; set; }

            [JsonProperty("protocol")]
            public string Protocol { get; set; }

            [JsonProperty("smart_status")]
            public string SmartStatus { get; set; }
        }
    }
}
