/*
 * Bundles one instance's shop and device with its antivirus, patching, Windows update, remote
 * application and check data into one data contract. Keys are given by DataMember names, so the
 * wire format does not follow the property names.
 */
using Brinefen.Contracts.Models;

using EvroBex.Contracts.Models;

using System.Runtime.Serialization;

namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class InstanceSummary
    {
        [System.Runtime.Serialization.DataMember(Name = "shop")]
        public Shop Shop { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "device")]
        public Device Device { get; set; }

        /// <summary>
        /// The key is "mav", so renaming the property leaves the wire format unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "mav")]
        public ManagedAntiVirusSettings ManagedAntiVirusSettings { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "patch_management")]
        public PatchManagementSettings PatchManagementSettings { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "windows_updates")]
        public WindowsPatchManagementSettings WindowsPatchManagementSettings { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "remote_applications")]
        public RemoteApplication[] RemoteApplications { get; set; }

        /// <summary>
        /// PingChecks travels under "system_checks"; the key and the property name differ.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "system_checks")]
        public PingCheck[] PingChecks { get; set; }
    }
}
