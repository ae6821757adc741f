using System;
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class AlertInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "is_active")]
        public bool IsActive { get; set; }

        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "last_alerted_at")]
        public DateTime? LastAlertedAt { get; set; }

        [DataMember(Name = "last_checked_at")]
        public DateTime? LastCheckedAt { get; set; }
    }
}
