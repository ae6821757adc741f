/*
 * Describes what to do when a detection fires; every member is nullable so absent keys stay null,
 * and response_action goes through StringEnumSafeConverter.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using EvroBex.Contracts.JsonConverters;

namespace EvroBex.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class DetectionResponse
    {
        [DataMember(Name = "resolve_alert")]
        public bool? ResolveAlert { get; set; }

        [DataMember(Name = "response_action")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ResponseAction? ResponseAction { get; set; }

        [DataMember(Name = "wait_minutes")]
        public double? WaitMinutes { get; set; }
    }
}
