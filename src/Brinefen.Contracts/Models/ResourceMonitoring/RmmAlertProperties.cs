/*
 * Holds alert properties with a nested resources object, mapping snake_case wire keys to C# names
 * that do not always match the keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brinefen.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class RmmAlertProperties
    {
        [DataMember(Name = "alert_if")]
        public string AlertIf { get; set; }

        /// <summary>
        /// The C# name drops the policy part of the wire key ps_monitor_policy_id.
        /// </summary>
        [DataMember(Name = "ps_monitor_policy_id")]
        public int MonitorId { get; set; }

        [DataMember(Name = "monitor_type")]
        public string MonitorType { get; set; }

        /// <summary>
        /// Typed as IEnumerable, so a consumer cannot index it or take a count without enumerating
        /// it.
        /// </summary>
        [DataMember(Name = "resource_names")]
        public IEnumerable<string> ResourceNames { get; set; }

        [DataMember(Name = "resources")]
        public RmmAlertPropertiesResources Resources { get; set; }
    }
    [DataContract]
    public class RmmAlertPropertiesResources 
    {
        [DataMember(Name = "resource")]
        public string Resource { get; set; }

        /// <summary>
        /// Sent under the key duration; only the property name gives the unit as minutes.
        /// </summary>
        [DataMember(Name = "duration")]
        public double DurationInMinutes { get; set; }

        /// <summary>
        /// Sent under the key threshold as a double, so fractional values are kept.
        /// </summary>
        [DataMember(Name = "threshold")]
        public double ThresholdPercent { get; set; }
    }
}
