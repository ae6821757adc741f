/*
 * Shapes an alert for a device: its uuid, a free-text trigger, a description and a properties
 * object, each under a snake_case data member name.
 */
using Brinefen.Contracts.Models.ResourceMonitoring;

namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class SendRmmAlertRequest
    {
        [System.Runtime.Serialization.DataMember(Name = "device_uuid")]
        public string DeviceUuid { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "trigger")]
        public string Trigger { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "description")]
        public string Description { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "properties")]
        public RmmAlertProperties Properties { get; set; }
    }
}
