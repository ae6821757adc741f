/*
 * Describes one storage volume with a nested physical drive, and also declares SsdController, the
 * container that MacosNativeSystemInformation uses for the SPNVMeDataType key.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPStorageDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("bsd_name")]
        public string BsdName { get; set; }

        [JsonProperty("file_system")]
        public string FileSystem { get; set; }

        /// <summary>
        /// Byte counts are long so volumes above about 2 GB fit (int tops out at 2,147,483,647);
        /// missing keys leave 0, and an explicit null fails deserialization because the type is not
        /// nullable.
        /// </summary>
        [JsonProperty("free_space_in_bytes")]
        public long FreeSpaceInBytes { get; set; }

        [JsonProperty("size_in_bytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("writable")]
        public string Writable { get; set; }

        [JsonProperty("volume_uuid")]
        public string VolumeUuid { get; set; }

        [JsonProperty("mount_point")]
        public string MountPoint { get; set; }

        [JsonProperty("physical_drive")]
        public PhysicalDriveImpl PhysicalDrive { get; set; }

        public class PhysicalDriveImpl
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

    /// <summary>
    /// A named group of NVMe items; the _items array holds one SPNVMeDataType per device and is
    /// null when absent.
    /// </summary>
    public class SsdController
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("_items")]
        public SPNVMeDataType[] Items { get; set; }
    }
}
