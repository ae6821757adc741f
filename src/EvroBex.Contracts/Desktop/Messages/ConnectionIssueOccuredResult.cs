/*
 * Answers to a connection issue; Cancel is an alias equal to CancelInstallation, 2.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
    public enum ConnectionIssueOccuredResult
    {
        Retry = 1,
        CancelInstallation = 2,
        DesktopIssue = 3,

        Cancel = CancelInstallation
    }
}
