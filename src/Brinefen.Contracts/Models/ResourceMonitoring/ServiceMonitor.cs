/*
 * Extends MonitorBase with a list of ServiceInfo entries and a flag that decides how disabled
 * services are treated.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using EvroBex.Contracts.Models.ResourceMonitoring;

namespace Brinefen.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class ServiceMonitor : MonitorBase
    {
        [DataMember(Name = "services")]
        public IList<ServiceInfo> Services { get; set; }

        [DataMember(Name = "disabled_is_not_running")]
        public bool DisabledIsNotRunning { get; set; }
    }
}
