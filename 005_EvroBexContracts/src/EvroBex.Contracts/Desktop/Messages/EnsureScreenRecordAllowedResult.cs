namespace EvroBex.Contracts.Desktop.Messages
{
    public enum EnsureScreenRecordAllowedResult
    {
        Pending,
        Allowed,
        ContinueWithoutIt,
        CancelInstallation
    }
}
