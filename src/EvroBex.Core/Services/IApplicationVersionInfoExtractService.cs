/*
 * Declares reading an ApplicationVersionInfo either from the path of an application archive or
 * from an application path.
 */
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Core.Services
{
    public interface IApplicationVersionInfoExtractService
    {
        ApplicationVersionInfo ExtractApplicationVersionInfoFromArchive(string applicationArchivePath);
        ApplicationVersionInfo ExtractApplicationVersionInfo(string applicationPath);
    }
}
