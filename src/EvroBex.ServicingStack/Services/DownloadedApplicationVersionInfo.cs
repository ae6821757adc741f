/*
 * Pairs an application's version info with the local archive file it came from.
 */
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.ServicingStack.Services
{
    public class DownloadedApplicationVersionInfo
    {
        public ApplicationVersionInfo ApplicationInfo { get; set; }
        public string LocalPath { get; set; }
    }
}
