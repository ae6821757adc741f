/*
 * Groups the macOS firmware details and permissions under the bios and permissions keys.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class MacosInformation
    {
        [DataMember(Name = "bios")]
        public MacosBiosInformation BiosInformation { get; set; }

        [DataMember(Name = "permissions")]
        public MacosPermissions Permissions { get; set; }
    }
}
