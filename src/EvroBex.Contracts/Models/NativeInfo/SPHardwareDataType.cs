/*
 * One hardware summary entry whose values are all kept as the strings found in JSON, including
 * counts, speeds and memory size.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPHardwareDataType
    {
        [JsonProperty("current_processor_speed")]
        public string CurrentProcessorSpeed { get; set; }

        [JsonProperty("cpu_type")]
        public string CpuType { get; set; }

        [JsonProperty("chip_type")]
        public string ChipType { get; set; }

        [JsonProperty("boot_rom_version")]
        public string BootRomVersion { get; set; }

        [JsonProperty("machine_name")]
        public string MachineName { get; set; }

        [JsonProperty("machine_model")]
        public string MachineModel { get; set; }

        /// <summary>
        /// Kept as a string, so callers that need a numeric processor count must parse it
        /// themselves; a non-numeric value does not fail deserialization here.
        /// </summary>
        [JsonProperty("number_processors")]
        public string NumberProcessors { get; set; }

        [JsonProperty("physical_memory")]
        public string PhysicalMemory { get; set; }

        [JsonProperty("platform_UUID")]
        public string PlatformUuid { get; set; }

        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }

        [JsonProperty("SMC_version_system")]
        public string SmcVersionSystem { get; set; }
    }
}
