/*
 * Gives two adapter kinds lowercase wire names, "ethernet" and "wifi", through EnumMember
 * attributes.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Brinefen.Contracts.Models.SystemInfo
{
    [DataContract]
    public enum NetworkAdapterType
    {
        [EnumMember(Value = "ethernet")]
        Ethernet,
        [EnumMember(Value = "wifi")]
        Wifi,
    }
}
