/*
 * One application entry, named by the _name key; LastModified is nullable so a missing date stays
 * null, and SignedBy keeps each signer string as an array element.
 */
using System;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPApplicationsDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("lastModified")]
        public DateTime? LastModified { get; set; }

        [JsonProperty("obtained_from")]
        public string ObtainedFrom { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("signed_by")]
        public string[] SignedBy { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
