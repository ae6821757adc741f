/*
 * Numbers the messages exchanged by the desktop programs: core messages 1 to 15, chat 100 to 107,
 * UI and permission messages 111 to 121, then aliases that reuse those numbers. Values are
 * explicit, so adding a member never shifts the others.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
    public enum DesktopMessageTypes
    {
        /// <summary>
        /// Every number is sent as is, so changing one breaks any program still using the old
        /// value.
        /// </summary>
        DashboardClicked = 1,

        UiProcessRegistration = 2,

        RestartHostApps = 3,

        SetupDataResponse = 4,

        BrinefenConfigurationUpdated = 5,

        CreateNewTicketRequest = 6,

        GetScreenshot = 7,

        GetSystemState = 8,

        RunAlertCheck = 9,

        SystemStateUpdated = 10,

        CanRecordScreen = 11,

        Uninstall = 12,

        WrongSetupData = 13,

        RequestBrinefenConfiguration = 14,

        RequestSendDebugLogs = 15,

        ChatInitialize = 100,

        ChatClose = 101,

        ChatSendMessage = 102,

        ChatReceivedMessage = 103,

        ChatArchive = 104,

        ChatTypingNoticeChanged = 105,

        ChatNewMessageNotification = 106,

        ChatArchived = 107,

        ShowPopupUiMessage = 111,

        EnsurePermissionsAllowed = 112,

        ConnectionIssueOccured = 113,

        ShowPermissionsDialog = 118,

        CheckPermissions = 119,

        RequestFullDiskPermissions = 120,

        GetSplashtopPermissions = 121,

        // Names under which the programs send or handle the messages above
        ProcessRegistration = UiProcessRegistration,
        /// <summary>
        /// RestartHostApps, RestartHostApp, RestartApp and TriggerUpdate all equal 3 and cannot be
        /// told apart once received. A switch cannot list a name and its alias as separate cases.
        /// </summary>
        RestartHostApp = RestartHostApps,
        RestartApp = RestartHostApps,
        TriggerUpdate = RestartHostApps,
        CreateNewTicket = CreateNewTicketRequest,
        Screenshot = GetScreenshot,
        SystemStateRequest = GetSystemState,
        RunAlert = RunAlertCheck,
        /// <summary>
        /// With shared values, ToString or Enum.GetName may return any of the equal names, so do
        /// not log or compare by name.
        /// </summary>
        SystemStateResponse = SystemStateUpdated,
        UninstallBrinefen = Uninstall,
        ProbableWrongSetupForm = WrongSetupData,
        RequestDebugReport = RequestSendDebugLogs,
        ChatMessageReceived = ChatReceivedMessage,
        ChatNoticeChanged = ChatTypingNoticeChanged,
        NewChatMessageNotification = ChatNewMessageNotification,
        Popup = ShowPopupUiMessage,
        /// <summary>
        /// PermissionsDialog equals 118, the same as ShowPermissionsDialog.
        /// </summary>
        PermissionsDialog = ShowPermissionsDialog,
    }
}
