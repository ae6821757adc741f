/*
 * Gathers hardware, software and OS details from three injected collectors and uploads them
 * through the API, turning any failure into a failed result. SendSystemInformationAsync starts the
 * three collection methods together and waits for all of them; each method awaits its own
 * collector calls one after another. The unnamed result tuples are mapped by position into a
 * SystemInformation contract. That contract is sent with the installed applications and update
 * information, which travel as separate arguments. Only the constructor stores state, so
 * concurrent calls share nothing but the injected services.
 */
using CSharpFunctionalExtensions;
using Brinefen.Agent.Features.SystemInfo.Contracts;
using Brinefen.Agent.DataModels.Interfaces.Api;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;
using ILogger = Serilog.ILogger;

namespace Brinefen.Agent.Features.SystemInfo;

public class SystemInfoFeature
{
    private readonly IHardwareInformationCollector _hardwareCollector;
    private readonly IOsInformationCollector _osCollector;
    private readonly ISoftwareInformationCollector _swCollector;
    private readonly IJalmetecApi _api;
    private readonly ILogger _logger;

    public SystemInfoFeature(ILogger logger, IHardwareInformationCollector hardwareCollector,
        IOsInformationCollector osCollector, ISoftwareInformationCollector swCollector, IJalmetecApi api)
    {
        _hardwareCollector = hardwareCollector;
        _osCollector = osCollector;
        _swCollector = swCollector;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Returns the API's result on success. Any exception from collection, composition or sending,
    /// including one rethrown by WhenAll, is logged and becomes Result.Failure carrying the
    /// exception message.
    /// </summary>
    public async Task<IResult> SendSystemInformationAsync()
    {
        try
        {
            // Calling without awaiting starts the method, so the three collectors run concurrently
            // from here until WhenAll.
            Task<(double?,
                IDiskSpaceInfo,
                IDiskSpaceInfo,
                INetworkAdapterInfo,
                string?,
                bool,
                IMotherboardInfo[],
                ICpuInfo[],
                IRamInfo[],
                IHddInfo[],
                IVideoInfo[],
                INetworkAdapterInfo[],
                IComputerInfo,
                IOperatingSystemInfo)> hardwareTask = CollectHardwareInformationAsync();

            Task<(IAntivirusInfo[],
                IInstalledApplicationInfo[],
                IUpdatesInformation,
                IInstallDatesInfo,
                bool)> softwareTask = CollectSoftwareInformationAsync();

            Task<(string?, DateTime?, int?, string?)> osTask = CollectOsInformationAsync();

            // If any task faults, awaiting WhenAll throws and control jumps to the catch, so the
            // awaits below only unwrap results of tasks that have already finished.
            await Task.WhenAll(hardwareTask, softwareTask, osTask)
                .ConfigureAwait(continueOnCapturedContext: false);

            (IAntivirusInfo[],
                IInstalledApplicationInfo[],
                IUpdatesInformation,
                IInstallDatesInfo,
                bool) software = await softwareTask.ConfigureAwait(continueOnCapturedContext: false);

            (double?,
                IDiskSpaceInfo,
                IDiskSpaceInfo,
                INetworkAdapterInfo,
                string?,
                bool,
                IMotherboardInfo[],
                ICpuInfo[],
                IRamInfo[],
                IHddInfo[],
                IVideoInfo[],
                INetworkAdapterInfo[],
                IComputerInfo,
                IOperatingSystemInfo) hardware = await hardwareTask.ConfigureAwait(continueOnCapturedContext: false);

            (string?,
                DateTime?,
                int?,
                string?) os = await osTask.ConfigureAwait(continueOnCapturedContext: false);

            var systemInformation = await ComposeSystemInformationAsync(hardware, software, os)
                .ConfigureAwait(continueOnCapturedContext: false);

            // Item2 and Item3 are the installed applications and the updates information, and the
            // contract has no members for them.
            return await _api.SendSystemInformationAsync(systemInformation,
                    software.Item2,
                    software.Item3)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error collecting and sending system information");
            // Only the message goes back to the caller; the stack trace is kept in the log alone.
            return Result.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Calls are awaited in order, so a failure stops the rest. ComposeSystemInformationAsync reads
    /// the returned tuple by ItemN position, so any reordering here must be matched there.
    /// </summary>
    private async Task<(double?,
        IDiskSpaceInfo,
        IDiskSpaceInfo,
        INetworkAdapterInfo,
        string?,
        bool,
        IMotherboardInfo[],
        ICpuInfo[],
        IRamInfo[],
        IHddInfo[],
        IVideoInfo[],
        INetworkAdapterInfo[],
        IComputerInfo,
        IOperatingSystemInfo
        )> CollectHardwareInformationAsync()
    {
        // A fractional gigabyte count, converted to a whole number when composed.
        double? ramTotal = await _hardwareCollector.GetRamTotalGbAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IDiskSpaceInfo systemDiskSpace = await _hardwareCollector.GetSystemDiskSpaceAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IDiskSpaceInfo totalDisksSpace = await _hardwareCollector.GetTotalDisksSpaceAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        INetworkAdapterInfo primaryNetworkAdapter = await _hardwareCollector.GetPrimaryNetworkAdapterAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        string? bios = await _hardwareCollector.GetBiosReleaseDateAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        bool virtualMachine = await _hardwareCollector.IsVirtualMachineAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IMotherboardInfo[] motherboardInfo = await _hardwareCollector.GetMotherboardInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        ICpuInfo[] cpuInfo = await _hardwareCollector.GetCpuInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IRamInfo[] ramInfo = await _hardwareCollector.GetRamInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IHddInfo[] hddInfo = await _hardwareCollector.GetHddInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IVideoInfo[] videoInfo = await _hardwareCollector.GetVideocardInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        INetworkAdapterInfo[] networkAdapterInfo = await _hardwareCollector.GetNetworkAdapterInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IComputerInfo computerInfo = await _hardwareCollector.GetComputerInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        IOperatingSystemInfo operatingSystemInfo = await _hardwareCollector.GetOperatingSystemInfoAsync()
            .ConfigureAwait(continueOnCapturedContext: false);

        return (ramTotal,
            systemDiskSpace,
            totalDisksSpace,
            primaryNetworkAdapter,
            bios,
            virtualMachine,
            motherboardInfo,
            cpuInfo,
            ramInfo,
            hddInfo,
            videoInfo,
            networkAdapterInfo,
            computerInfo,
            operatingSystemInfo
        );
    }

    private async Task<(IAntivirusInfo[],
        IInstalledApplicationInfo[],
        IUpdatesInformation,
        IInstallDatesInfo,
        bool)
    > CollectSoftwareInformationAsync()
    {
        // Each software call waits for the previous one, and a throw here faults softwareTask.
        IAntivirusInfo[] av = await _swCollector.GetAntivirusInfoAsync().ConfigureAwait(continueOnCapturedContext: false);
        var installedApps = await _swCollector.GetInstalledApplicationsAsync().ConfigureAwait(continueOnCapturedContext: false);
        var updates = await _swCollector.GetUpdatesInfoAsync().ConfigureAwait(continueOnCapturedContext: false);
        var installDates = await _swCollector.GetInstallDatesAsync().ConfigureAwait(continueOnCapturedContext: false);

        // Item5 is a fixed false, which becomes the contract's RebootRequired.
        return (av, installedApps, updates, installDates, false);
    }

    private async Task<(string?, DateTime?, int?, string?)> CollectOsInformationAsync()
    {
        string? domain = await _osCollector.GetDomainAsync().ConfigureAwait(continueOnCapturedContext: false);
        DateTime? lastBootTime = await _osCollector.GetLastBootTimeAsync().ConfigureAwait(continueOnCapturedContext: false);
        int? assetTimeZone = await _osCollector.GetAssetTimeZoneAsync().ConfigureAwait(continueOnCapturedContext: false);
        string? lastUser = await _osCollector.GetLastUserAsync().ConfigureAwait(continueOnCapturedContext: false);

        // ComposeSystemInformationAsync takes the time zone from Item3 and the last user from
        // Item4.
        return (domain, lastBootTime, assetTimeZone, lastUser);
    }

    /// <summary>
    /// A purely synchronous mapping wrapped in a completed task. Anything it throws surfaces at the
    /// call in SendSystemInformationAsync and is caught there.
    /// </summary>
    private Task<SystemInformation> ComposeSystemInformationAsync(
        (double?,
            IDiskSpaceInfo,
            IDiskSpaceInfo,
            INetworkAdapterInfo,
            string?,
            bool,
            IMotherboardInfo[],
            ICpuInfo[],
            IRamInfo[],
            IHddInfo[],
            IVideoInfo[],
            INetworkAdapterInfo[],
            IComputerInfo,
            IOperatingSystemInfo) hardware,
        (IAntivirusInfo[],
            IInstalledApplicationInfo[],
            IUpdatesInformation,
            IInstallDatesInfo,
            bool) software,
        (string?,
            DateTime?,
            int?,
            string?) os)
    {
        // For RamTotal, a null total becomes 0, 15.7 becomes 15, and a value outside the int range
        // throws OverflowException. Motherboard throws InvalidOperationException on an empty
        // array. Both exceptions reach the caller's catch and come back as a failed result.
        var information = new SystemInformation
        {
            Computer = hardware.Item13,
            RamTotal = checked((int)hardware.Item1.GetValueOrDefault()),
            Motherboard = hardware.Item7.First(),
            PrimaryNetworkAdapter = hardware.Item4,
            SystemDiskSpace = hardware.Item2,
            TotalDisksSpace = hardware.Item3,
            Cpu = hardware.Item8,
            Ram = hardware.Item9,
            Hdd = hardware.Item10,
            VideoCard = hardware.Item11,
            NetworkAdapters = hardware.Item12,
            Antiviruses = software.Item1,
            InstallDates = software.Item4,
            RebootRequired = software.Item5,
            OperatingSystem = hardware.Item14,
            LastUser = os.Item4,
            AssetTimeZone = os.Item3
        };

        return Task.FromResult(information);
    }
}
