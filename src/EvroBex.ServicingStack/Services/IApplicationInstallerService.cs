/*
 * Contract for installing applications, either as a batch of server-listed versions or as one app
 * from a local archive, with a flag for first installs.
 */
using EvroBex.Contracts.ServicingStack;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvroBex.ServicingStack.Services
{
    public interface IApplicationInstallerService
    {
        Task InstallApplications(IEnumerable<PublicApplicationVersionInfo> applications);
        Task InstallAppFromArchive(PublicApplicationVersionInfo app, string applicationArchivePath,
            bool isFirstInstall);
    }
}
