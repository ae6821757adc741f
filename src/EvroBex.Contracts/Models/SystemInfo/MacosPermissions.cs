/*
 * Data-contract model holding one nullable flag, serialized under the lowercase member name
 * "splashtop" rather than the property name.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class MacosPermissions
    {
        [DataMember(Name = "splashtop")]
        public bool? Splashtop { get; set; }
    }
}
