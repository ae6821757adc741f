using System;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;

namespace EvroBex.Svc.Services.Alerts;

/// <summary>
///     No antivirus is installed
/// </summary>
public class AntivirusAlert : AlertBase
{
    private readonly IAntivirusService antivirusService;

    public AntivirusAlert(ILogger logger, IBackendApi backendApi, IAlertStorage alertStorage,
        IAntivirusService antivirusService) : base(logger, backendApi, alertStorage)
    {
        this.antivirusService = antivirusService;
    }

    public override string Name => AlertNames.NoAntivirus;

    public override bool Clearable => true;

    public override async Task<AlertInfo> Check()
    {
        var antiviruses = await antivirusService.GetInstalledAntiviruses();
        var isActive = antiviruses.Length == 0;
        return CheckResult(isActive, isActive ? "No antivirus is installed" : "Antivirus installed: " + string.Join(", ", Array.ConvertAll(antiviruses, p => p.Name)));
    }
}
