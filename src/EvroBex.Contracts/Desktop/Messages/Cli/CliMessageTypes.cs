namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    /// <summary>
    /// The list of messages that the CLI application may send to the Desktop application.
    /// 
    /// NOTE: do not reuse message IDs and do not exceed 255.
    /// </summary>
    public enum CliMessageTypes
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no message.
        /// </summary>
        CreateRmmAlert = 1,
        CloseRmmAlert = 2,
        DisplayAlert = 3,
        LogActivity = 4,
        GetScreenCapture = 5,
        SendEmail = 6,
        UploadFile = 7,
        SetAssetField = 8,
        CreateBrinefenTicket = 9,
        CreateBrinefenTicketComment = 10,
        CreateBrinefenTicketTimerEntry = 11,
        UpdateBrinefenTicket = 12,
        BroadcastMessage = 13,
        ShowPermissionsDialog = 14,
        CheckPermissions = 15,
        Sync = 16,
        
        /// <summary>
        /// Ping sits apart at 99, leaving 17 to 98 for new message types.
        /// </summary>
        Ping = 99,
    }
}
