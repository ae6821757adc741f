/*
 * One iBridge entry; the ibridge_model_identifier_top key is what fills IBridgeModelIdentifier,
 * with all values kept as strings.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPiBridgeDataType
    {
        [JsonProperty("ibridge_build")]
        public string IBridgeBuild { get; set; }

        [JsonProperty("ibridge_model_name")]
        public string IBridgeModelName { get; set; }

        [JsonProperty("ibridge_model_identifier_top")]
        public string IBridgeModelIdentifier { get; set; }
    }
}
