/*
 * Responses to a monitored condition, each with a wire string.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public enum ResponseAction
    {
        /// <summary>
        /// EnumMember has no Value here, so the wire name is the member name, Undefined; it is 0,
        /// the default.
        /// </summary>
        [EnumMember]
        Undefined,
        [EnumMember(Value = "none")]
        None,
        /// <summary>
        /// CreateAlert travels as "alert" and LogActivity as "activity".
        /// </summary>
        [EnumMember(Value = "alert")]
        CreateAlert,
        [EnumMember(Value = "activity")]
        LogActivity,
    }
}
