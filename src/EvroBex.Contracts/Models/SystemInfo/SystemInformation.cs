/*
 * Top-level macOS system information record serialized under snake_case keys, combining hardware,
 * OS, disk, network, antivirus and macOS sections. The aliases make Computer, Cpu, Hdd,
 * Motherboard, Ram and Video refer to the Brinefen types. AgentType is fixed, so every instance
 * reports the same agent kind.
 */
using System.Runtime.Serialization;
using Brinefen.Contracts.Models.SystemInfo;
using Computer = Brinefen.Contracts.Models.SystemInfo.Computer;
using Cpu = Brinefen.Contracts.Models.SystemInfo.Cpu;
using Hdd = Brinefen.Contracts.Models.SystemInfo.Hdd;
using Motherboard = Brinefen.Contracts.Models.SystemInfo.Motherboard;
using Ram = Brinefen.Contracts.Models.SystemInfo.Ram;
using Video = Brinefen.Contracts.Models.SystemInfo.Video;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class SystemInformation
    {
        [DataMember(Name = "general")]
        public Computer Computer { get; set; }

        /// <summary>
        /// OperatingSystem here is the class in this namespace, not System.OperatingSystem.
        /// </summary>
        [DataMember(Name = "os")]
        public OperatingSystem OperatingSystem { get; set; }

        [DataMember(Name = "motherboard")]
        public Motherboard Motherboard { get; set; }

        [DataMember(Name = "cpu")]
        public Cpu[] Cpu { get; set; }

        [DataMember(Name = "ram")]
        public Ram[] Ram { get; set; }

        /// <summary>
        /// ram_gb is a single whole number, separate from the Ram array.
        /// </summary>
        [DataMember(Name = "ram_gb")]
        public int RamTotal { get; set; }

        [DataMember(Name = "hdd")]
        public Hdd[] Hdd { get; set; }

        [DataMember(Name = "video_card")]
        public Video[] VideoCard { get; set; }

        [DataMember(Name = "network_adapters")]
        public NetworkAdapter[] NetworkAdapters { get; set; }

        /// <summary>
        /// needs_reboot is separate from OperatingSystem.PendingReboot; nothing here keeps the two
        /// in sync.
        /// </summary>
        [DataMember(Name = "needs_reboot")]
        public bool RebootRequired { get; set; }

        [DataMember(Name = "av")]
        public Antivirus[] AntivirusList { get; set; }

        [DataMember(Name = "last_user")]
        public string LastUser { get; set; }

        [DataMember(Name = "system_partition")]
        public SpaceInfo SystemDiskSpace { get; set; }

        [DataMember(Name = "fixed_disks_total")]
        public SpaceInfo TotalDisksSpace { get; set; }

        [DataMember(Name = "primary_adapter")]
        public NetworkAdapter PrimaryNetworkAdapter { get; set; }

        [DataMember(Name = "install_dates")]
        public InstallDatesInfo InstallDates { get; set; }

        [DataMember(Name = "asset_timezone")]
        public int AssetTimeZone { get; set; }

        /// <summary>
        /// Has only a getter returning mac, so every instance reports that value and none can set
        /// it.
        /// </summary>
        [DataMember(Name = "agent_type")]
        public string AgentType => "mac";

        [DataMember(Name = "macos")]
        public MacosInformation Macos { get; set; }
    }
}
