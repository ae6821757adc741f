/*
 * Collects a macOS machine's hardware, OS, network and permission details into one
 * SystemInformation object. The native info service supplies a snapshot of the
 * system-profiler-style data sections, which each Get* helper reads independently. Each helper
 * handles its own errors, through try/catch or ActionExtensions.SafeInvoke, so one failing section
 * does not abort the rest. The machine model name comes from a chain of sources that ends with a
 * web lookup, whose answer is saved under the settings path for later runs. The first complete
 * result is cached in the instance and returned on every later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Flurl;
using Flurl.Http;
using Serilog;
using Brinefen.Contracts.Models.SystemInfo;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models;
using EvroBex.Contracts.Models.NativeInfo;
using EvroBex.Contracts.Models.SystemInfo;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Splashtop;
using EvroBex.Tools;
using Cpu = Brinefen.Contracts.Models.SystemInfo.Cpu;
using Hdd = Brinefen.Contracts.Models.SystemInfo.Hdd;
using MacosBiosInformation = EvroBex.Contracts.Models.SystemInfo.MacosBiosInformation;
using MacosInformation = EvroBex.Contracts.Models.SystemInfo.MacosInformation;
using MacosPermissions = EvroBex.Contracts.Models.SystemInfo.MacosPermissions;
using NetworkAdapter = Brinefen.Contracts.Models.SystemInfo.NetworkAdapter;
using OperatingSystem = EvroBex.Contracts.Models.SystemInfo.OperatingSystem;
using Ram = Brinefen.Contracts.Models.SystemInfo.Ram;
using SpaceInfo = Brinefen.Contracts.Models.SystemInfo.SpaceInfo;
using SystemInformation = EvroBex.Contracts.Models.SystemInfo.SystemInformation;
using Video = Brinefen.Contracts.Models.SystemInfo.Video;

namespace EvroBex.Svc.Services;

public class MacosSystemInformationService : ISystemInformationService
{
    private readonly IAntivirusService antivirusService;
    private readonly ISettingsPathEnvironment environment;
    private readonly IMacosPermissionsService _macosPermissionsService;
    private readonly IFileSystemTools fileSystemTools;
    private readonly ILogger logger;
    private readonly IMacosNativeInfoService macosNativeInfoService;
    private readonly Splashtop.ISplashtopPermissionsService _splashtopPermissionsService;
    private readonly IProcessTools processTools;
    private readonly IStateConfig stateConfig;
    /// <summary>
    /// Cache for GetSystemInformation. It is null until a full result has been built, despite the
    /// null-forgiving initializer.
    /// </summary>
    private SystemInformation systemInformation = null!;

    public MacosSystemInformationService(ILogger logger, IStateConfig stateConfig, IProcessTools processTools,
        IFileSystemTools fileSystemTools, IAntivirusService antivirusService,
        ISettingsPathEnvironment environment, IMacosPermissionsService macosPermissionsService,
        IMacosNativeInfoService macosNativeInfoService, Splashtop.ISplashtopPermissionsService splashtopPermissionsService)
    {
        this.logger = logger;
        this.stateConfig = stateConfig;
        this.processTools = processTools;
        this.fileSystemTools = fileSystemTools;
        this.antivirusService = antivirusService;
        this.environment = environment;
        _macosPermissionsService = macosPermissionsService;
        this.macosNativeInfoService = macosNativeInfoService;
        _splashtopPermissionsService = splashtopPermissionsService;
    }

    /// <summary>
    /// Builds the full snapshot once from the native info. The network adapter array is computed a
    /// single time so that PrimaryNetworkAdapter refers to an element of NetworkAdapters.
    /// </summary>
    public async Task<SystemInformation> GetSystemInformation()
    {
        // Once cached, no helper runs again, so later changes such as a new IP address are not
        // picked up.
        if (systemInformation != null)
            return systemInformation;

        var nativeStruct = await macosNativeInfoService.GetNativeInfo();

        // The fallback object carries only OperatingSystem. It is deliberately not stored in the
        // cache, so the next call retries the native query.
        if (nativeStruct == null)
            return await GetEmptySystemInformation();

        var ram = await GetRam(nativeStruct);
        var networkAdapters = GetNetworkAdapter(nativeStruct);

        // Assigning inside the return fills the cache. RamTotal shifts the summed bytes right by
        // 30 to get whole GiB: one module of 17179869184 bytes (16 × 2^30) gives 16.
        return systemInformation = new SystemInformation
        {
            Hdd = GetHdd(nativeStruct),
            Ram = ram,
            RamTotal = ActionExtensions.SafeInvoke(() => Convert.ToInt32(ram.Sum(p => p.Size) >> 30), "Can't calculate RAM"),
            Cpu = await GetCpu(nativeStruct),
            VideoCard = await GetVideo(nativeStruct),
            Computer = await GetComputerInfo(nativeStruct),
            OperatingSystem = await GetOperatingSystem(nativeStruct),
            AntivirusList = await antivirusService.GetInstalledAntiviruses(),

            NetworkAdapters = networkAdapters,
            PrimaryNetworkAdapter = networkAdapters?.FirstOrDefault(p => p.IsPrimary),
            Motherboard = GetMotherboard(nativeStruct),
            SystemDiskSpace = GetSystemDiskSpace(nativeStruct),
            LastUser = stateConfig.LastUser,
            InstallDates = GetInstallDates(nativeStruct),
            Macos = await GetMacosInformation(nativeStruct)
        };
    }

    /// <summary>
    /// Picks the boot ROM and SMC versions from the first hardware entry, and the bridge chip
    /// details from the first iBridge entry. IBridgeModel prefers the model name and falls back to
    /// the model identifier.
    /// </summary>
    private MacosBiosInformation? GetBiosInformation(MacosNativeSystemInformation? nativeStruct)
    {
        try
        {
            var hardware = nativeStruct?.SPHardwareDataType?.FirstOrDefault();
            var iBridge = nativeStruct?.SPiBridgeDataType?.FirstOrDefault();
            return new MacosBiosInformation
            {
                BootRomVersion = hardware?.BootRomVersion,
                SmcVersion = hardware?.SmcVersionSystem,
                IBridgeModel = iBridge?.IBridgeModelName ?? iBridge?.IBridgeModelIdentifier,
                IBridgeBuild = iBridge?.IBridgeBuild
            };
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to get MacosBiosInformation");
            return null;
        }
    }

    /// <summary>
    /// Builds the Computer record. The manufacturer is fixed, the fifth constructor argument is
    /// always an empty string, and the model name goes through GetMachineModel's lookup chain.
    /// </summary>
    private Task<Computer?> GetComputerInfo(MacosNativeSystemInformation? nativeStruct)
    {
        return ActionExtensions.SafeInvokeAsync<Computer?>(async () =>
        {
            var software = nativeStruct.SPSoftwareDataType?.FirstOrDefault();
            var hardware = nativeStruct.SPHardwareDataType?.FirstOrDefault();
            var hostName = GetLocalHostName(software);
            var machineModel = await GetMachineModel(hardware);
            const string manufacturer = "Apple Inc.";
            // Any model identifier containing "MacBook", in any case, is reported as a laptop.
            // Everything else, including a missing model, is reported as a desktop.
            var type = (hardware?.MachineModel?.Contains("MacBook", StringComparison.OrdinalIgnoreCase) == true)
                ? "laptop"
                : "desktop";

            var serialNumber = hardware?.SerialNumber;
            return new Computer(hostName, manufacturer, machineModel, type, "", serialNumber);
        }, "GetComputerInfo");
    }

    /// <summary>
    /// Returns a one-element CPU array. Without a hardware section it reports Unknown for both name
    /// and manufacturer.
    /// </summary>
    private async Task<Cpu[]> GetCpu(MacosNativeSystemInformation nativeStruct)
    {
        return await ActionExtensions.SafeInvokeAsync<Cpu[]>(async () =>
        {
            var hardware = nativeStruct.SPHardwareDataType?.FirstOrDefault();
            if (hardware == null)
            {
                return new[] { new Cpu { Name = "Unknown", Manufacturer = "Unknown" } };
            }

            var cpu = new Cpu();
            // The vendor is chosen from the OS architecture reported by the native service, not
            // from the hardware data.
            switch (await macosNativeInfoService.GetOsArchitecture())
            {
                // On ArmV8 the chip type names the CPU. A ChipType that is null or the literal
                // "Unknown" becomes the generic "Apple silicon".
                case OsArchitecture.ArmV8:
                    cpu.Manufacturer = "Apple";
                    cpu.Name = hardware.ChipType is "Unknown" or null
                        ? "Apple silicon"
                        : hardware.ChipType;
                    break;

                // On Intel64 the name comes from CpuType. An empty CpuType is logged and yields
                // the Unknown placeholder instead of a half-filled Cpu.
                case OsArchitecture.Intel64:
                    if (string.IsNullOrEmpty(hardware.CpuType))
                    {
                        logger.Error("Unknown CPU");
                        return new[] { new Cpu { Name = "Unknown", Manufacturer = "Unknown" } };
                    }

                    cpu.Manufacturer = "Intel";
                    cpu.Name = hardware.CpuType;
                    break;

                // Any other architecture throws inside the SafeInvokeAsync delegate. The same
                // pattern appears in GetRam and GetVideo.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return new[] { cpu };
        }, "GetCpu");
    }

    /// <summary>
    /// Uses the creation time of the setup-done marker file as the date the OS was first set up.
    /// Returns null when the file is absent or unreadable.
    /// </summary>
    private DateTime? GetDateFirstOsSetupDone()
    {
        try
        {
            return fileSystemTools.IsFileExists("/var/db/.AppleSetupDone") ? fileSystemTools.GetCreationTime("/var/db/.AppleSetupDone") : null;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to read creation date of .AppleSetupDone");
            return null;
        }
    }

    /// <summary>
    /// Used when no native info is available. GetOperatingSystem(null) then falls back to the
    /// current time as boot time, an empty build and version, and "64-bit".
    /// </summary>
    private async Task<SystemInformation> GetEmptySystemInformation()
    {
        return new SystemInformation
        {
            OperatingSystem = await GetOperatingSystem(null)
        };
    }

    /// <summary>
    /// Lists writable volumes as disks, with the device name as the manufacturer and the size in
    /// whole gigabytes.
    /// </summary>
    private static Hdd[] GetHdd(MacosNativeSystemInformation nativeStruct)
    {
        return ActionExtensions.SafeInvoke(() =>
        {
            // Only entries whose Writable field is exactly "yes" are kept. A missing storage
            // section gives an empty array rather than null.
            var hdds = nativeStruct?.SPStorageDataType?.Where(p => p.Writable == "yes").ToList() ??
                       new List<SPStorageDataType>();
            // Each division truncates: 500107862016 bytes → 488386584 → 476940 → 465, so the
            // result is "465 GB". A null size yields " GB".
            return hdds.Select(p => new Hdd
            {
                Manufacturer = p.PhysicalDrive?.DeviceName,
                Size = $"{p.SizeInBytes / 1024 / 1024 / 1024} GB"
            }).ToArray();
        }, "GetHdd");
    }

    private InstallDatesInfo GetInstallDates(MacosNativeSystemInformation nativeStruct)
    {
        return new InstallDatesInfo(
            osInstall: GetOsInstallDate(nativeStruct));
    }

    /// <summary>
    /// Finds the newest install date among install-history entries from the Apple package source
    /// whose name contains "macos".
    /// </summary>
    private DateTime? GetLastMajorInstallationDate(MacosNativeSystemInformation? nativeStruct)
    {
        try
        {
            var historyAppleSystemUpdates = nativeStruct.SPInstallHistoryDataType?.Where(p =>
                p.PackageSource == "package_source_apple" && p.Name.Contains("macos", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (historyAppleSystemUpdates?.Length is null or 0)
                return null;

            // Any name with a dotted number counts as a minor update and is dropped. "macOS
            // 13.4.1" is skipped, while a name without digits separated by a dot is kept as a
            // major upgrade.
            var minorUpdateRegex = new Regex(@"\d+\.\d+");
            var allMajorUpgrades = historyAppleSystemUpdates.Where(p => !minorUpdateRegex.IsMatch(p.Name)).ToArray();
            if (allMajorUpgrades.Length == 0)
                return null;

            // The latest major-upgrade date wins. When no entry qualifies, null lets
            // GetOsInstallDate fall back to the first-setup date.
            return allMajorUpgrades.Max(p => p.InstallDate);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to get last major installation date");
            return null;
        }
    }

    /// <summary>
    /// Prefers the local host name from the software section, then the runtime's machine name, then
    /// the fixed text "macOS" if that throws.
    /// </summary>
    private string GetLocalHostName(SPSoftwareDataType? software)
    {
        try
        {
            return software?.LocalHostName ?? Environment.MachineName;
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to get host name");
            return "macOS";
        }
    }

    /// <summary>
    /// Resolves a marketing name in a fixed order: the system plist, then the saved file, then the
    /// web lookup, which also refreshes the saved file. The raw model identifier is the final
    /// fallback. A missing hardware section or empty identifier gives null.
    /// </summary>
    private async Task<string?> GetMachineModel(SPHardwareDataType? hardware)
    {
        if (hardware == null)
            return null;

        var modelIdentifier = hardware.MachineModel;
        if (string.IsNullOrEmpty(modelIdentifier))
            return null;

        var machineModel = await GetMachineModelFromPrivateFramework(modelIdentifier);
        machineModel ??= await GetMachineModelFromSavedFile(modelIdentifier);
        machineModel ??= await GetMachineModelFromAppleSiteAndSaveToFile(modelIdentifier, hardware.SerialNumber);
        return machineModel ?? modelIdentifier;
    }

    private async Task<string?> GetMachineModelFromAppleSiteAndSaveToFile(string? modelIdentifier, string? hardwareSerialNumber)
    {
        try
        {
            // For a 12-character serial, Substring(8, length - 8) takes characters 8 to 11, the
            // last four. A serial of 8 or fewer characters, or a null one, throws, and the catch
            // returns null.
            const string url = "https://support-sp.apple.com/sp/product";
            // The last 4 characters give us the exact model.
            var response = await url
                .SetQueryParam("cc", hardwareSerialNumber.Substring(8, hardwareSerialNumber.Length - 8),
                    NullValueHandling.Remove)
                .GetAsync();
            if (!response.IsSuccessStatusCode)
                return null;

            var responseString = await response.Content.ReadAsStringAsync();
            if (String.IsNullOrEmpty(responseString))
                return null;

            //Response with configCode
            var model = XElement.Parse(responseString).XPathSelectElement("./configCode[1]");
            // The first configCode child of the response root is taken as the marketing name. An
            // empty or missing value stops here without writing the file.
            string? modelMarketingName = model?.Value;
            if (string.IsNullOrEmpty(modelMarketingName))
                return null;

            var pathToFile = GetPathToSavedMachineModel();
            // The saved file holds the identifier and the name on two lines, the format that
            // GetMachineModelFromSavedFile checks. It is overwritten on every successful lookup.
            var content = string.Join('\n', modelIdentifier, modelMarketingName);
            await fileSystemTools.WriteAllTextAsync(pathToFile, content, overwrite: true);

            return modelMarketingName;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to get model identifier from the apple site");
            return null;
        }
    }

    /// <summary>
    /// Looks the identifier up in the system's machine-attributes plist and returns null if the
    /// file does not exist.
    /// </summary>
    private async Task<string?> GetMachineModelFromPrivateFramework(string? modelIdentifier)
    {
        try
        {
            if (!fileSystemTools.IsFileExists("/System/Library/PrivateFrameworks/ServerInformation.framework/Resources/en.lproj/SIMachineAttributes.plist"))
                return null;

            await using var plist = fileSystemTools.OpenFile("/System/Library/PrivateFrameworks/ServerInformation.framework/Resources/en.lproj/SIMachineAttributes.plist");
            // Walks the plist structure: under the root dict it finds the key equal to the
            // identifier, takes the following element's dict, and reads the string after its
            // marketingModel key.
            return (await XElement.LoadAsync(plist, LoadOptions.None, CancellationToken.None))
                .XPathSelectElement($@"./dict/key[.=""{modelIdentifier}""]/following-sibling::*[1]/dict/key[.=""marketingModel""]/following-sibling::string[1]")?.Value;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to read model identifier from the private framework");
            return null;
        }
    }

    /// <summary>
    /// Reads the cached marketing name written by the web lookup. Any read error is logged as a
    /// warning and yields null.
    /// </summary>
    private async Task<string?> GetMachineModelFromSavedFile(string? modelIdentifier)
    {
        try
        {
            var pathToFile = GetPathToSavedMachineModel();
            if (!fileSystemTools.IsFileExists(pathToFile))
                return null;

            var content = (await fileSystemTools.ReadAllTextAsync(pathToFile)).Split("\n")
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToArray();
            // The cache is only trusted when it has exactly two non-blank lines and the first
            // equals the current identifier. A file left from a different model, for example after
            // settings are copied, is ignored.
            if (( content.Length != 2 ) || !string.Equals(content[0], modelIdentifier))
                return null;

            return content[1];
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to get model identifier from the saved file");
            return null;
        }
    }

    /// <summary>
    /// Combines the BIOS-style firmware versions with the permission flags. A failure in either
    /// part yields null for the whole MacosInformation.
    /// </summary>
    private async Task<MacosInformation?> GetMacosInformation(MacosNativeSystemInformation? nativeStruct)
    {
        try
        {
            var biosInformation = GetBiosInformation(nativeStruct);
            var permissions = await GetMacosPermissions();
            return new MacosInformation
            {
                BiosInformation = biosInformation,
                Permissions = permissions
            };
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to get MacosInformation");
            return null;
        }
    }

    /// <summary>
    /// Currently reports a single flag, taken from the injected permissions service.
    /// </summary>
    private async Task<MacosPermissions?> GetMacosPermissions()
    {
        return new MacosPermissions
        {
            Splashtop = await _splashtopPermissionsService.IsSplashtopHasPermissions()
        };
    }

    /// <summary>
    /// Reports the model identifier and serial as the motherboard, with a fixed manufacturer. A
    /// missing hardware section leaves both as null.
    /// </summary>
    private Motherboard? GetMotherboard(MacosNativeSystemInformation? nativeStruct)
    {
        try
        {
            var hardware = nativeStruct?.SPHardwareDataType?.FirstOrDefault();
            return new Motherboard(
                Product: hardware?.MachineModel,
                Manufacturer: "Apple",
                SerialNumber: hardware?.SerialNumber
            );
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to get motherboard info");
            return null;
        }
    }

    /// <summary>
    /// Builds adapters from the runtime's network interfaces, enriched with the native
    /// network-service data. The method is static, so any failure is reported only through
    /// SafeInvoke's label.
    /// </summary>
    private static NetworkAdapter[] GetNetworkAdapter(MacosNativeSystemInformation? nativeStruct)
    {
        return ActionExtensions.SafeInvoke(() =>
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            var networkAdapters = new List<NetworkAdapter>(networkInterfaces.Length);

            var spNetworkData = nativeStruct?.SPNetworkDataType ?? Array.Empty<SPNetworkDataType>();
            foreach (var networkInterface in networkInterfaces)
            {
                string adapterType;
                // Only Ethernet variants and 802.11 wireless are kept. Loopback, tunnels and every
                // other type are skipped.
                switch (networkInterface.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.Ethernet3Megabit:
                    case NetworkInterfaceType.FastEthernetT:
                    case NetworkInterfaceType.FastEthernetFx:
                    case NetworkInterfaceType.GigabitEthernet:
                        adapterType = "ethernet";
                        break;

                    case NetworkInterfaceType.Wireless80211:
                        adapterType = "wifi";
                        break;

                    default:
                        continue;
                }

                // Interfaces are matched to services by interface name, for example "en0". An
                // interface with no configured service is left out.
                var networkService =
                    spNetworkData.FirstOrDefault(p => string.Equals(p.Interface, networkInterface.Name));
                if (networkService is null)
                    continue;

                var ipProperties = networkInterface.GetIPProperties();
                var ipAddress = "";
                var subnet = "";

                // Only the first IPv4 and the first IPv6 unicast address are reported. Subnet
                // stays empty when there is no IPv4 address.
                var ipInfo = ipProperties.UnicastAddresses.FirstOrDefault(info =>
                    info.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ipInfo != null)
                {
                    ipAddress = ipInfo.Address.ToString();
                    subnet = ipInfo.IPv4Mask.ToString();
                }

                var ipv6Address = "";

                var ipv6Info = ipProperties.UnicastAddresses.FirstOrDefault(info =>
                    info.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                if (ipv6Info != null)
                    ipv6Address = ipv6Info.Address.ToString();

                var dnsServers = ipProperties.DnsAddresses.Select(ip => ip.ToString()).ToArray();

                var gateway = "";
                var gatewayInfo = ipProperties.GatewayAddresses.FirstOrDefault();
                if (gatewayInfo != null)
                    gateway = gatewayInfo.Address.ToString();

                // DHCP counts as enabled whenever the service data has a DHCP section, regardless
                // of its contents.
                var dhcpEnabled = networkService.Dhcp != null;
                // An interface that is up and has a gateway is marked primary. Several can
                // qualify, and GetSystemInformation takes the first one.
                var isPrimary = !string.IsNullOrEmpty(gateway) && networkInterface.OperationalStatus == OperationalStatus.Up;

                var networkAdapter = new NetworkAdapter
                {
                    Name = networkService.Name,
                    Description = networkInterface.Description,
                    Type = adapterType,
                    Status = networkInterface.OperationalStatus.ToString().ToLower(),
                    Ipv4 = ipAddress,
                    Ipv6 = ipv6Address,
                    Subnet = subnet,
                    Gateway = gateway,
                    Dns1 = dnsServers.Length >= 1 ? dnsServers[0] : "",
                    Dns2 = dnsServers.Length >= 2 ? dnsServers[1] : "",
                    DhcpServer = networkService.Dhcp?.DhcpRouters,
                    PhysicalAddress = networkInterface.GetPhysicalAddress().ToStringDash(),
                    LeaseObtained = "", //NOT USING
                    LeaseExpires = "", //NOT USING
                    DhcpEnabled = dhcpEnabled,
                    AutoconfigurationEnabled = true,
                    IsPrimary = isPrimary
                };
                networkAdapters.Add(networkAdapter);
            }

            return networkAdapters.ToArray();
        }, "GetNetworkAdapter");
    }

    /// <summary>
    /// Builds the OS record. It tolerates a null snapshot, which is the path used by
    /// GetEmptySystemInformation.
    /// </summary>
    private async Task<OperatingSystem?> GetOperatingSystem(MacosNativeSystemInformation? nativeStruct)
    {
        return await ActionExtensions.SafeInvokeAsync<OperatingSystem?>(async () =>
        {
            var software = nativeStruct?.SPSoftwareDataType?.FirstOrDefault();
            var hardware = nativeStruct?.SPHardwareDataType?.FirstOrDefault();
            // Architecture is inferred from whether ChipType is present, not from
            // GetOsArchitecture as the CPU and RAM helpers do.
            var isAppleSilicon = !string.IsNullOrEmpty(hardware?.ChipType); //If the processor is a apple silicon
            var lastBootTime = DateTime.Now;
            // After "up " is removed, the uptime must look like d:h:m:s. "up 3:04:05:06" subtracts
            // 3 days, 4 hours, 5 minutes and 6 seconds from the local time. On any other format,
            // the boot time stays at now.
            if (TimeSpan.TryParseExact(software?.Uptime?.Replace("up ", ""), "d\\:h\\:m\\:s", null,
                    out var upTime))
                lastBootTime = lastBootTime.Subtract(upTime);
            // The split version and build are preferred. If parsing fails, the build falls back to
            // the kernel version and the version to the raw string, with "" when those are missing
            // too.
            var (osVersion, build) = ParseOsVersion(software?.OsVersion);
            build ??= software?.KernelVersion ?? "";
            osVersion ??= software?.OsVersion ?? "";
            return new OperatingSystem(
                name: await GetOsDisplayName(),
                build: build,
                lastBootTime: lastBootTime,
                osArchitecture: isAppleSilicon ? "ARM" : "64-bit",
                windowsReleaseVersion: osVersion,
                pendingReboot: false);
        }, "GetOperatingSystem");
    }

    /// <summary>
    /// Derives the marketing OS name from the bundled license text, or returns "macOS" when that
    /// fails.
    /// </summary>
    private async Task<string> GetOsDisplayName()
    {
        try
        {
           // With -n and the p flag, sed prints only lines containing the license heading. It
           // removes everything up to and including "SOFTWARE LICENSE AGREEMENT FOR " and a
           // trailing RTF backslash, leaving just the product name.
           var cmd =
                @"sed -nE '/.*SOFTWARE LICENSE AGREEMENT FOR /s/.*SOFTWARE LICENSE AGREEMENT FOR |\\$//gp' ""/System/Library/CoreServices/Setup Assistant.app/Contents/Resources/en.lproj/OSXSoftwareLicense.rtf""";
            var (isSuccess, output, _, _) = await processTools.CreateProcessAndGetResultAndOutputAsync(cmd);
            var result = isSuccess ? output.Trim() : "";
            // A failed process or blank output both fall back to "macOS".
            return string.IsNullOrWhiteSpace(result) ? "macOS" : result;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to get OS display name");
            return "macOS";
        }
    }

    /// <summary>
    /// Prefers the last major upgrade date and falls back to the first-setup marker date.
    /// </summary>
    private DateTime? GetOsInstallDate(MacosNativeSystemInformation nativeStruct)
    {
        // The marker date is read before the try, so it is still available when the upgrade lookup
        // throws.
        var firstOsInstallDate = GetDateFirstOsSetupDone();

        try
        {
            var lastMajorInstallationDate = GetLastMajorInstallationDate(nativeStruct);
            return lastMajorInstallationDate ?? firstOsInstallDate;
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to get OS install date");
            return firstOsInstallDate;
        }
    }

    /// <summary>
    /// The saved machine-model file lives directly in the settings directory.
    /// </summary>
    private string GetPathToSavedMachineModel()
    {
        return Path.Combine(environment.SettingsPath, "model");
    }

    /// <summary>
    /// Reports all memory as a single module, because the snapshot gives only a total.
    /// </summary>
    private async Task<Ram[]> GetRam(MacosNativeSystemInformation? nativeStruct)
    {
        return await ActionExtensions.SafeInvokeAsync<Ram[]>(async () =>
        {
            var hardware = nativeStruct?.SPHardwareDataType?.FirstOrDefault();
            // Expects text such as "16 GB". A value in another unit, such as "512 MB", fails to
            // parse and yields an empty array.
            var physicalMemoryString = hardware?.PhysicalMemory?.Replace(" GB", "");
            if (!long.TryParse(physicalMemoryString, out var physicalMemory))
                return Array.Empty<Ram>();

            var manufacturerName = (await macosNativeInfoService.GetOsArchitecture()) switch
            {
                OsArchitecture.ArmV8 => "Apple",
                OsArchitecture.Intel64 => "Intel",
                _ => throw new ArgumentOutOfRangeException()
            };

            // GB are read as binary gigabytes: 16 becomes 16 × 1024³ = 17179869184 bytes.
            return new[] { new Ram(manufacturerName, physicalMemory * 1024 * 1024 * 1024) };
        }, "GetRam");
    }

    /// <summary>
    /// Reports the size and free space of the volume mounted at "/". It returns null when no
    /// storage entry has that mount point.
    /// </summary>
    private static SpaceInfo? GetSystemDiskSpace(MacosNativeSystemInformation? nativeStruct)
    {
        return ActionExtensions.SafeInvoke(() =>
        {
            var data = nativeStruct.SPStorageDataType?.FirstOrDefault(p => string.Equals(p.MountPoint, "/"));
            if ( data != null)
                return new SpaceInfo((BigInteger)data.SizeInBytes!,
                    (BigInteger)data.FreeSpaceInBytes!);
            return null;
        }, "GetSystemDiskSpace");
    }

    /// <summary>
    /// Creates one Video entry per display-section item, named after its model.
    /// </summary>
    private async Task<Video[]> GetVideo(MacosNativeSystemInformation? nativeStruct)
    {
        return await ActionExtensions.SafeInvokeAsync<Video[]>(async () =>
        {
            var osArchitecture = await macosNativeInfoService.GetOsArchitecture();
            return nativeStruct!.SPDisplaysDataType.Select(displayType =>
            {
                // On Intel64 the VRAM text is appended in parentheses, as in "model (1536 MB)". On
                // ArmV8 no suffix is added.
                var spdisplaysVRam = osArchitecture switch
                {
                    OsArchitecture.ArmV8 => "",
                    OsArchitecture.Intel64 => " (" + displayType.SpdisplaysVram + ")",
                    _ => throw new ArgumentOutOfRangeException()
                };

                return new Video { Name = displayType.SppciModel + spdisplaysVRam };
            }).ToArray();
        }, "GetVideo");
    }

    /// <summary>
    /// Splits a version string into the version and the parenthesised build. Blank or non-matching
    /// input gives two nulls.
    /// </summary>
    private static (string? OsVersion, string? Build) ParseOsVersion(string? osVersion)
    {
        if ( string.IsNullOrWhiteSpace(osVersion) )
            return (null, null);

        // The greedy version group takes everything before the final " (…)": "macOS 14.2.1
        // (23C71)" gives "macOS 14.2.1" and "23C71".
        var regEx = new Regex(@"^(?<osVersion>.+) \((?<build>.+)\)$");
        var match = regEx.Match(osVersion);
        if ( !match.Success )
            return (null, null);

        var cutVersion = match.Groups["osVersion"].Value;
        var build = match.Groups["build"].Value;
        return (cutVersion, build);
    }
}
