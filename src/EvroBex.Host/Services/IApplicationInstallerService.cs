/*
 * Contract for installing applications: legacy cleanup, removing a self-updater daemon, preloaded
 * installs, batch installs, running the host self-updater, and downloading one application, which
 * returns a string.
 */
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Host.Services;

public interface IApplicationInstallerService
{
    void CleanupLegacyStructureIfNeeded();
    Task DeleteSelfHostUpdaterDaemonIfNeeded();
    Task EnsurePreloadedApplicationsAreInstalled();
    Task InstallApplications(IEnumerable<PublicApplicationVersionInfo> applications);
    Task RunSelfHostUpdater(PublicApplicationVersionInfo app);

    Task<string> DownloadApplication(PublicApplicationVersionInfo app);
}
