using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services.Alerts;

/// <summary>
///     A drive's S.M.A.R.T. status is neither "Verified" nor "Not Supported" ("Failing", ...; system_profiler
///     SPStorageDataType and SPSoftwareDataType physical drives)
/// </summary>
public class SmartFailureAlert : AlertBase
{
    private readonly IMacosNativeInfoService macosNativeInfoService;

    public SmartFailureAlert(ILogger logger, IBackendApi backendApi, IAlertStorage alertStorage,
        IMacosNativeInfoService macosNativeInfoService) : base(logger, backendApi, alertStorage)
    {
        this.macosNativeInfoService = macosNativeInfoService;
    }

    public override string Name => AlertNames.SmartFailure;

    public override bool Clearable => false;

    public override async Task<AlertInfo> Check()
    {
        var nativeInfo = await macosNativeInfoService.GetNativeInfo() ?? throw new InvalidOperationException("No drives");
        var failing = (nativeInfo.SPStorageDataType ?? [])
            .Select(p => (p.PhysicalDrive?.DeviceName, p.PhysicalDrive?.SmartStatus))
            .Concat((nativeInfo.SPSoftwareDataType ?? []).Select(p => (p.PhysicalDrive?.DeviceName, p.PhysicalDrive?.SmartStatus)))
            .Where(p => !string.IsNullOrEmpty(p.SmartStatus) && p.SmartStatus != "Verified" && p.SmartStatus != "Not Supported")
            .Select(p => $"{p.DeviceName}: {p.SmartStatus}")
            .Distinct()
            .ToArray();
        return CheckResult(failing.Length > 0, failing.Length > 0 ? "S.M.A.R.T. failure on " + string.Join("; ", failing) : "S.M.A.R.T. status verified");
    }
}
