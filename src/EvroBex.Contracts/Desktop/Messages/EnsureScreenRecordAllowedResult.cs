/*
 * Results of a screen recording permission check; Failed and RecheckLater both equal Pending, 0.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
    public enum EnsureScreenRecordAllowedResult
    {
        Pending,
        Allowed,
        ContinueWithoutIt,
        CancelInstallation,
        DesktopIssue,

        /// <summary>
        /// Yes is Allowed (1) and Skip is ContinueWithoutIt (2).
        /// </summary>
        Yes = Allowed,
        Skip = ContinueWithoutIt,
        Failed = Pending,
        RecheckLater = Pending
    }
}
