/*
 * One install history entry; InstallDate is a non-nullable DateTime, so a missing install_date key
 * leaves it at DateTime.MinValue.
 */
using System;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPInstallHistoryDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("install_date")]
        public DateTime InstallDate { get; set; }

        [JsonProperty("install_version")]
        public string InstallVersion { get; set; }

        [JsonProperty("package_source")]
        public string PackageSource { get; set; }
    }
}
