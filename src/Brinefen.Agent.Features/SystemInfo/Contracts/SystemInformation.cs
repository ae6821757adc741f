/*
 * Data contract that holds a device's system information under fixed snake_case wire names. Every
 * member is nullable, and SystemInfoFeature fills it from the hardware, software and OS collection
 * results before sending it.
 */
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;
using System.Runtime.Serialization;

namespace Brinefen.Agent.Features.SystemInfo.Contracts;

[DataContract]
public class SystemInformation : ISystemInformation
{
    [DataMember(Name = "asset_timezone")]
    public int? AssetTimeZone { get; set; }

    [DataMember(Name = "av")]
    public IAntivirusInfo[]? Antiviruses { get; set; }

    [DataMember(Name = "cpu")]
    public ICpuInfo[]? Cpu { get; set; }

    [DataMember(Name = "general")]
    public IComputerInfo? Computer { get; set; }

    [DataMember(Name = "hdd")]
    public IHddInfo[]? Hdd { get; set; }

    [DataMember(Name = "install_dates")]
    public IInstallDatesInfo? InstallDates { get; set; }

    [DataMember(Name = "last_user")]
    public string? LastUser { get; set; }

    /// <summary>
    /// Holds a single motherboard, the first entry of the collector's array.
    /// </summary>
    [DataMember(Name = "motherboard")]
    public IMotherboardInfo? Motherboard { get; set; }

    [DataMember(Name = "network_adapters")]
    public INetworkAdapterInfo[]? NetworkAdapters { get; set; }

    [DataMember(Name = "os")]
    public IOperatingSystemInfo? OperatingSystem { get; set; }

    [DataMember(Name = "primary_adapter")]
    public INetworkAdapterInfo? PrimaryNetworkAdapter { get; set; }

    /// <summary>
    /// Filled from the software collection result, whose flag CollectSoftwareInformationAsync sets
    /// to false.
    /// </summary>
    [DataMember(Name = "needs_reboot")]
    public bool? RebootRequired { get; set; }

    [DataMember(Name = "ram")]
    public IRamInfo[]? Ram { get; set; }

    /// <summary>
    /// Whole gigabytes, truncated toward zero from the collector's fractional total; a missing
    /// total is stored as 0.
    /// </summary>
    [DataMember(Name = "ram_gb")]
    public int? RamTotal { get; set; }

    [DataMember(Name = "system_partition")]
    public IDiskSpaceInfo? SystemDiskSpace { get; set; }

    [DataMember(Name = "fixed_disks_total")]
    public IDiskSpaceInfo? TotalDisksSpace { get; set; }

    [DataMember(Name = "video_card")]
    public IVideoInfo[]? VideoCard { get; set; }
}
