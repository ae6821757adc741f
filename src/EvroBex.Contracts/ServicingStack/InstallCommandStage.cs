/*
 * Two install stages; AfterInstall is an alias equal to PostInstall, 1.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public enum InstallCommandStage
    {
        PreInstall,
        PostInstall,
        AfterInstall = PostInstall
    }
}
