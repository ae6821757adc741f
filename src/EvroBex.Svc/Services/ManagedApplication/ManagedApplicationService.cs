/*
 * Decides which managed security applications to install, based on the device options in the
 * instance summary. It first reloads and reads the installed-applications list, and does nothing
 * more if that list is null or empty. It then reads the instance summary and installs Bitdefender
 * and then WebRoot, one after the other, each only if its flag is true.
 */
using Serilog;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Tools;
using System.Threading.Tasks;

#nullable enable
namespace EvroBex.Svc.Services.ManagedApplication
{
    public class ManagedApplicationService : IManagedApplicationService
    {
        private readonly IManagedBitDefender bitDefender;
        private readonly IInstanceSummaryService instanceSummaryService;
        private readonly IManagedWebRoot webRoot;
        private readonly IInstalledApplicationsService installedApplicationsService;
        private readonly ILogger logger;

        public ManagedApplicationService(
            IInstanceSummaryService instanceSummaryService, 
            IManagedBitDefender bitDefender, 
            IManagedWebRoot webRoot, 
            IInstalledApplicationsService installedApplicationsService, 
            ILogger logger)
        {
            this.instanceSummaryService = instanceSummaryService;
            this.bitDefender = bitDefender;
            this.webRoot = webRoot;
            this.installedApplicationsService = installedApplicationsService;
            this.logger = logger;
        }

        public async Task InstallIfNotInstalled()
        {
            // The lambda is cast to Func<Task?> so that the SafeInvokeAsync extension can be
            // called on it, with the method name passed as its argument.
            await ((System.Func<Task?>) (async () =>
            {
                await installedApplicationsService.Reload();

                var installedApplications = await installedApplicationsService.GetInstalledApplications();

                // Both a null list and a zero count become 0 here, so either case stops the run
                // before the summary is fetched.
                if ((installedApplications?.Count ?? 0) == 0)
                {
                    logger.Error("List of installed applications is empty");
                    return;
                }

                var instanceSummary = await instanceSummaryService.GetInstanceSummary();

                // A null Device makes the comparison false, so a summary without a device installs
                // neither application. Each flag is checked on its own, so both, one or neither
                // may be installed.
                if (instanceSummary.Device?.BrinefenOptionStorage.BitdefenderEnabled == true)
                {
                    await bitDefender.InstallIfNotInstalled();
                }

                if (instanceSummary.Device?.BrinefenOptionStorage.WebRootEnabled == true)
                {
                    await webRoot.InstallIfNotInstalled();
                }
            })).SafeInvokeAsync(nameof(InstallIfNotInstalled));
        }
    }
}
