/*
 * Defines one process entry and a monitor type that holds a list of them, with snake_case wire
 * keys set through DataMember names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using EvroBex.Contracts.Models.ResourceMonitoring;

namespace Brinefen.Contracts.Models.ResourceMonitoring
{
    [DataContract]
    public class ProcessInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "path_32bit")]
        public string Path32Bit { get; set; }

        [DataMember(Name = "path_64bit")]
        public string Path64Bit { get; set; }

        [DataMember(Name = "kill_restart")]
        public bool KillOrRestart { get; set; }

        [DataMember(Name = "run_as_system")]
        public bool RunAsSystem { get; set; }

        /// <summary>
        /// The initializer makes this true only when the object is built by a constructor;
        /// DataContractSerializer skips initializers, so on that path the value comes from the
        /// payload or stays false.
        /// </summary>
        [DataMember(Name = "run_elevated")]
        public bool RunElevated { get; set; } = true;
    }

    [DataContract]
    public class ProcessMonitor : MonitorBase
    {
        [DataMember(Name = "processes")]
        public IList<ProcessInfo> Processes { get; set; }

        [DataMember(Name = "require_user")]
        public bool RequireUser { get; set; }
    }
}
