using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvroBex.Contracts;
using EvroBex.Contracts.Models.SystemInfo;

namespace EvroBex.Svc.Services;

/// <summary>
///     The applications of system_profiler's SPApplicationsDataType; the vendor is the name of the code signature's
///     first authority ("Developer ID Application: Bitdefender SRL (GUNFMW623Y)" gives "Bitdefender SRL")
/// </summary>
public class InstalledApplicationsService : IInstalledApplicationsService
{
    private static readonly Regex SignerRegex = new(@"^(?:[^:]+:\s*)?(?<name>.+?)(?:\s+\([A-Z0-9]+\))?$");

    private readonly IMacosNativeInfoService macosNativeInfoService;

    public InstalledApplicationsService(IMacosNativeInfoService macosNativeInfoService)
    {
        this.macosNativeInfoService = macosNativeInfoService;
    }

    public async Task<IReadOnlyCollection<InstalledApplication>?> GetInstalledApplications()
    {
        var applications = (await macosNativeInfoService.GetNativeInfo())?.SPApplicationsDataType;
        return applications?.Select(p => new InstalledApplication
        {
            Name = p.Name,
            Vendor = GetVendor(p.SignedBy?.FirstOrDefault()),
            InstallationDate = p.LastModified?.ToString(DateTimeFormats.Iso8601) ?? "",
            Location = p.Path,
            Version = p.Version
        }).ToList();
    }

    public Task Reload() => macosNativeInfoService.GetNativeInfo(reload: true);

    private static string? GetVendor(string? signedBy)
    {
        if (string.IsNullOrEmpty(signedBy))
            return null;

        var match = SignerRegex.Match(signedBy);
        return match.Success ? match.Groups["name"].Value : signedBy;
    }
}
