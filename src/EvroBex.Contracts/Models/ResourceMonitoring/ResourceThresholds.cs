/*
 * CPU and memory limits, each pairing a percentage with a minutes value; all four are nullable and
 * stay null when their key is absent.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class ResourceThresholds
    {
        [DataMember(Name = "cpu_minutes")]
        public double? CpuMinutes { get; set; }

        [DataMember(Name = "cpu_percent")]
        public double? CpuPercent { get; set; }

        [DataMember(Name = "memory_minutes")]
        public double? MemoryMinutes { get; set; }

        [DataMember(Name = "memory_percent")]
        public double? MemoryPercent { get; set; }
    }
}
