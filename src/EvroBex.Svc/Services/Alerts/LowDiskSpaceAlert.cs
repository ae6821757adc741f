using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services.Alerts;

/// <summary>
///     A writable volume has less than 10% of its size free (system_profiler SPStorageDataType)
/// </summary>
public class LowDiskSpaceAlert : AlertBase
{
    private const long MinFreePercent = 10;

    private readonly IMacosNativeInfoService macosNativeInfoService;

    public LowDiskSpaceAlert(ILogger logger, IBackendApi backendApi, IAlertStorage alertStorage,
        IMacosNativeInfoService macosNativeInfoService) : base(logger, backendApi, alertStorage)
    {
        this.macosNativeInfoService = macosNativeInfoService;
    }

    public override string Name => AlertNames.LowDiskSpace;

    public override bool Clearable => true;

    public override async Task<AlertInfo> Check()
    {
        var volumes = (await macosNativeInfoService.GetNativeInfo())?.SPStorageDataType
                      ?? throw new InvalidOperationException("No volumes");
        var low = volumes
            .Where(p => p.Writable == "yes" && p.SizeInBytes > 0 && p.FreeSpaceInBytes * 100 / p.SizeInBytes < MinFreePercent)
            .Select(p => $"{p.Name} ({p.MountPoint}): {p.FreeSpaceInBytes >> 20} MB free of {p.SizeInBytes >> 20} MB")
            .ToArray();
        return CheckResult(low.Length > 0, low.Length > 0 ? "Low disk space on " + string.Join("; ", low) : "Enough disk space");
    }
}
