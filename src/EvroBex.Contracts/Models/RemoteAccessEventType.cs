/*
 * Remote access event kinds, sent as the lowercase EnumMember strings install, uninstall and
 * update.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public enum RemoteAccessEventType
    {
        [EnumMember(Value = "install")]
        Install,
        [EnumMember(Value = "uninstall")]
        Uninstall,
        [EnumMember(Value = "update")]
        Update,
    }
}
