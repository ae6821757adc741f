/*
 * Declares the calls made to a backend, covering alerts, tickets, email, file uploads, device
 * creation, version and system reports, script results, activity logs and the action queue. Every
 * member is asynchronous. Many report success only as a bool, so callers must check the returned
 * value rather than rely on an exception. Initialize is one member among the others, and the
 * contract itself fixes no order between it and the rest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brinefen.Contracts.Models.ResourceMonitoring;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Models;
using EvroBex.Contracts.Models.ActionQueue;
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Core.Services
{
    public interface IBackendApi
    {
        Task<AlertedTriggerResponse> CreateAlert(AlertInfo alertInfo);
        Task RemoveAlert(AlertInfo alertInfo);
        Task<bool> CloseRmmAlert(string category, bool closeAlertTicket);
        Task<bool> SendEmail(string to, string subject, string body);
        Task<bool> UpdateBrinefenTicket(string ticketIdOrNumber, string status, string customFieldName, string customFieldValue);
        Task<bool> SendRmmAlert(string title, string description, RmmAlertProperties properties = null);
        /// <summary>
        /// startTime is passed as a string and the duration in whole minutes, while the user may be
        /// given either by id or by email.
        /// </summary>
        Task<bool> AddTimerEntryToTicket(string ticketIdOrNumber, string startTime, int durationMinutes, string notes, string userIdOrEmail, bool chargeTime);
        /// <summary>
        /// With the defaults, the comment is hidden and doNotEmail is true, so callers must pass
        /// false explicitly to make it visible or to send email.
        /// </summary>
        Task<bool> AddCommentToTicket(string ticketId, string subject, string comment, bool hidden = true, bool doNotEmail = true);
        Task<bool> AttachImageToTicket(string ticketId, string imageUrl);
        Task<bool> UploadFile(string url, string filename);
        Task Initialize();
        Task SendSystemInformation(SystemInformationRequest systemInformationRequest);
        Task SendCurrentVersion(string version);
        Task<CheckActiveResponse> GetActiveStatus();
        /// <summary>
        /// properties carries extra named string pairs, and status is "New" unless the caller
        /// supplies another value.
        /// </summary>
        Task<Ticket> CreateNewTicket(string subject, string message, string issueType, string userId, string ticketTypeId, Dictionary<string, string> properties, string status = "New");
        /// <summary>
        /// Takes both the password and a masked form of it, so the event can carry each.
        /// </summary>
        Task SendRemoteAccessEvent(string remoteAccessUuid, string password, string maskedPassword, RemoteAccessEventType eventType);
        Task NotifySplashtopPermissionsChanged(bool hasPermissions);
        Task SendBitDefenderInstalledEvent();
        Task<ChatAuthorizationResponse> ChatAuthorize();
        Task<CreateDeviceResponse> CreateDevice(SetupData setupData);

        Task UploadScriptResult(ScriptExecutionResult data);
        Task<bool> SetAssetField(string name, string value);
        Task SendAgentType(AgentTypeRequest agentTypeRequest);
        Task SendWebRootInstalledEvent(string instanceMid, string deviceMid);
        Task<bool> PostActivityLog(string activityType, string eventName, string message);
        Task<int> GetPolicyIdByFolderId(int customerId, int folderId);
        /// <summary>
        /// Both arguments default to null, so a request can be made without reporting a completed
        /// action. result is a nullable object, so any payload type can be passed.
        /// </summary>
        Task<ActionQueueRequest> GetActionQueueRequest(long? completedActionId = null, object? result = null);
    }
}
