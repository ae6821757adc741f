using System.Linq;
using System.Threading.Tasks;
using EvroBex.Contracts.Models.SystemInfo;
using EvroBex.Svc.Services.ManagedApplication;

namespace EvroBex.Svc.Services;

/// <summary>
///     The antiviruses found among the installed applications: the managed ones (Bitdefender, Webroot)
/// </summary>
public class MacosAntivirusService : IAntivirusService
{
    private readonly IManagedBitDefender bitDefender;
    private readonly IManagedWebRoot webRoot;

    public MacosAntivirusService(IManagedBitDefender bitDefender, IManagedWebRoot webRoot)
    {
        this.bitDefender = bitDefender;
        this.webRoot = webRoot;
    }

    public async Task<Antivirus[]> GetInstalledAntiviruses()
    {
        var antiviruses = new[] { await bitDefender.DetectInstalled(), await webRoot.DetectInstalled() };
        return antiviruses.Where(p => p != null).ToArray();
    }
}
