/*
 * Contract for setting up the bundled scripts and their command link.
 */
namespace EvroBex.ServicingStack.Services
{
    public interface IBrinefenScriptsSetupService
    {
        void Initialize();
    }
}
