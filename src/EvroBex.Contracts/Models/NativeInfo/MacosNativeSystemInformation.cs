/*
 * Root object for deserializing a set of macOS system data arrays, one property per top-level key;
 * properties without JsonProperty bind by their own name, and any absent key leaves its array
 * null.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class MacosNativeSystemInformation
    {
        public SPSoftwareDataType[] SPSoftwareDataType { get; set; }

        public SPHardwareDataType[] SPHardwareDataType { get; set; }

        public SPDisplaysDataType[] SPDisplaysDataType { get; set; }

        /// <summary>
        /// The SPNVMeDataType key is bound to SsdControllers, whose entries each nest
        /// SPNVMeDataType items.
        /// </summary>
        [JsonProperty("SPNVMeDataType")]
        public SsdController[] SsdControllers { get; set; }

        public SPApplicationsDataType[] SPApplicationsDataType { get; set; }

        public SPStorageDataType[] SPStorageDataType { get; set; }

        public SPNetworkDataType[] SPNetworkDataType { get; set; }

        public SPInstallHistoryDataType[] SPInstallHistoryDataType { get; set; }

        public SPFirewallDataType[] SPFirewallDataType { get; set; }

        public SPiBridgeDataType[] SPiBridgeDataType { get; set; }
    }
}
