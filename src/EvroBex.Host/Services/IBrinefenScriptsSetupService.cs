/*
 * Contract with a single synchronous Initialize step that returns nothing.
 */
namespace EvroBex.Host.Services;

public interface IBrinefenScriptsSetupService
{
    void Initialize();
}
