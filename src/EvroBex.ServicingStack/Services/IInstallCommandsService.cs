/*
 * Contract for running an install command before installation, and after it with the app's path.
 */
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.ServicingStack.Services
{
    public interface IInstallCommandsService
    {
        void InvokePreInstallCommand(InstallCommand command);
        void InvokePostInstallCommand(string appPath, InstallCommand command);
    }
}
