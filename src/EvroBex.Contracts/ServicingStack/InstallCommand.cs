/*
 * Describes one install step: command kind, stage, plist, file name and target path command.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public class InstallCommand
    {
        public InstallCommandEnum Command { get; set; }

        public InstallCommandStage Stage { get; set; }

        public string Plist { get; set; }

        public string FileName { get; set; }

        public string TargetPathCommand { get; set; }
    }
}
