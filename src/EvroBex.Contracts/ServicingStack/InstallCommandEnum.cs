/*
 * Install steps numbered 0 to 5; CopyScriptToDefaultPath is an alias equal to CopyScriptFile, 4.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public enum InstallCommandEnum
    {
        StopAgent,
        StopDaemon,
        InstallAgent,
        InstallDaemon,
        CopyScriptFile,
        RestartAgent,
        CopyScriptToDefaultPath = CopyScriptFile
    }
}
