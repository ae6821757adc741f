/*
 * One display entry; every value, including the underscore-prefixed VRAM key, is kept as the raw
 * string from JSON without parsing.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPDisplaysDataType
    {
        [JsonProperty("_spdisplays_vram")]
        public string SpdisplaysVram { get; set; }

        [JsonProperty("spdisplays_vendor")]
        public string SpdisplaysVendor { get; set; }

        [JsonProperty("sppci_device_type")]
        public string SppciDeviceType { get; set; }

        [JsonProperty("sppci_model")]
        public string SppciModel { get; set; }
    }
}
