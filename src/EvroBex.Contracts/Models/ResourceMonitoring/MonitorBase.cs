/*
 * Shared settings for a monitored resource, built from JSON by a serializer. Because the class is
 * a DataContract, only members marked DataMember are mapped, using the names given there;
 * thresholds and the detection response nest as objects.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using EvroBex.Contracts.JsonConverters;

namespace EvroBex.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public abstract class MonitorBase
    {
        [DataMember(Name = "alert_if")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ProcessServiceState AlertIf { get; set; }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Non-nullable, so a missing alert_after_minutes reads as 0.
        /// </summary>
        [DataMember(Name = "alert_after_minutes")]
        public double AlertAfterMinutes { get; set; }

        [DataMember(Name = "monitor_cpu_usage")]
        public bool MonitorCpuUsage { get; set; }

        [DataMember(Name = "monitor_memory_usage")]
        public bool MonitorMemoryUsage { get; set; }

        [DataMember(Name = "resource_thresholds")]
        public ResourceThresholds ResourceThresholds { get; set; }

        [DataMember(Name = "response")]
        public DetectionResponse Response { get; set; }
    }
}
