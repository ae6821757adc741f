using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class RemoteAccessEvent
    {
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "splashtop_uuid")]
        public string SplashtopUuid { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "event_type")]
        public RemoteAccessEventType EventType { get; set; }
    }
}
