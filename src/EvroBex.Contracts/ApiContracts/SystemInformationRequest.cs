/*
 * Gathers a device's inventory report: uuid, system information, installed applications, startup
 * items, services and patch data, plus a fixed agent type string.
 */
using Brinefen.Contracts.Models.SystemInfo;
using EvroBex.Contracts.ApiContracts.WindowsPatchModels;

using SysInfo = EvroBex.Contracts.Models.SystemInfo;

using System.Runtime.Serialization;

namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class SystemInformationRequest
    {
        [System.Runtime.Serialization.DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "information")]
        public SysInfo.SystemInformation Information { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "applications")]
        public SysInfo.InstalledApplication[] InstalledApplications { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "startup_items")]
        public StartupApplication[] StartupApplications { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "services")]
        public ServiceItem[] Services { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "patches")]
        public UpdatesInformation Patches { get; set; }

        /// <summary>
        /// AgentType is computed and has no setter; it returns "mac" for every instance.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "agent_type")]
        public string AgentType => "mac";
    }
}
