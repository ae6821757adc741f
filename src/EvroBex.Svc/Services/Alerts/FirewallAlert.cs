using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services.Alerts;

/// <summary>
///     The application firewall is off: its global state is "allow all" (system_profiler SPFirewallDataType)
/// </summary>
public class FirewallAlert : AlertBase
{
    private const string FirewallOff = "spfirewall_globalstate_allow_all";

    private readonly IMacosNativeInfoService macosNativeInfoService;

    public FirewallAlert(ILogger logger, IBackendApi backendApi, IAlertStorage alertStorage,
        IMacosNativeInfoService macosNativeInfoService) : base(logger, backendApi, alertStorage)
    {
        this.macosNativeInfoService = macosNativeInfoService;
    }

    public override string Name => AlertNames.Firewall;

    public override bool Clearable => true;

    public override async Task<AlertInfo> Check()
    {
        var firewall = (await macosNativeInfoService.GetNativeInfo())?.SPFirewallDataType?.FirstOrDefault()
                       ?? throw new InvalidOperationException("No firewall state");
        var isActive = firewall.GlobalState == FirewallOff;
        return CheckResult(isActive, isActive ? "Firewall is turned off" : "Firewall is turned on");
    }
}
