using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class BrinefenOptions
    {
        [DataMember(Name = "system_tray_menu_items")]
        public List<SystemTrayMenuItem> SystemTrayMenuItems { get; set; }

        [DataMember(Name = "alert_on_cpu_usage")]
        public AlertOnUsage AlertOnCpuUsage { get; set; }

        [DataMember(Name = "alert_on_memory_usage")]
        public AlertOnUsage AlertOnMemoryUsage { get; set; }

        [DataMember(Name = "webroot_enabled")]
        public bool WebRootEnabled { get; set; }

        [DataMember(Name = "webroot_key")]
        public string WebRootKey { get; set; }

        [DataMember(Name = "bitdefender_enabled")]
        public bool BitdefenderEnabled { get; set; }

        [DataMember(Name = "bitdefender_installer_url_mac")]
        public string BitdefenderInstallerUrlMac { get; set; }

        [DataMember(Name = "bitdefender_installer_url_mac_m1")]
        public string BitdefenderInstallerUrlMacM1 { get; set; }
    }

    [DataContract]
    public class SystemTrayMenuItem
    {
        [DataMember(Name = "menu_type")]
        public string MenuType { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "url")]
        public string URL { get; set; }
    }

    [DataContract]
    public class PingCheck
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "check_type")]
        public string CheckType { get; set; }

        [DataMember(Name = "remote_host")]
        public string RemoteHost { get; set; }

        [DataMember(Name = "schedule_value")]
        public int ScheduleValue { get; set; }

        [DataMember(Name = "re_arm_after")]
        public int ReArmAfter { get; set; }
    }

    // Read by no code of this agent; kept as the instance summary and the device carry them.
    public class JalmetecOptions { }
    public class ManagedAntiVirusSettings { }
    public class WindowsPatchManagementSettings { }
    public class RemoteApplication { }
    public class RequiredFile { }
}
