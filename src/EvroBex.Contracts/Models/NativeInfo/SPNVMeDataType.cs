/*
 * One NVMe device entry with name, model and size strings, reached through SsdController.Items.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPNVMeDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("device_model")]
        public string DeviceModel { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }
    }
}
