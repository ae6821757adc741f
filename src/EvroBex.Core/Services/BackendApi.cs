/*
 * Wraps the device's HTTP calls to the backend using Flurl, with Serilog logging. Two base
 * addresses are used: the configured ApiUrl for the device_api routes, and a per-shop address in
 * _directApiUrl that InitializeInternal builds once from the instance summary and the configured
 * host's parent domain. Initialize, or ChatAuthorize, must succeed before calling the methods that
 * build on _directApiUrl. Most methods catch every exception, log it through
 * FlurlAsWarningOtherwiseError and return null, false or 0 (or simply return), while CreateDevice,
 * CreateNewTicket, the two device puts and the remote-access calls let failures reach the caller.
 * Most request bodies carry the device uuid from IDeviceConfig.
 */
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;
using EvroBex.Contracts.Models.ActionQueue;
using EvroBex.Contracts.ServicingStack;
using Brinefen.Contracts.Models.ResourceMonitoring;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;

namespace EvroBex.Core.Services;

public class BackendApi : IBackendApi
{
    /// <summary>
    /// Supplies the computer uuid sent on device creation; CreateDevice overwrites it with the uuid
    /// the server returns.
    /// </summary>
    private readonly IComputerUuidService _computerUuidService;
    private readonly IDeviceConfig _deviceConfig;
    private readonly IEndpointConfig _endpointConfig;
    private readonly IInstanceSummaryService _instanceSummary;
    private readonly ILogger _logger;

    /// <summary>
    /// Per-shop base address, null until InitializeInternal succeeds; once set it is reused as is
    /// and never rebuilt, so later changes to the endpoint config do not affect it.
    /// </summary>
    private string? _directApiUrl;

    public BackendApi(IComputerUuidService computerUuidService, IInstanceSummaryService instanceSummary,
       IEndpointConfig endpointConfig, IDeviceConfig deviceConfig, ILogger logger)
    {
        _computerUuidService = computerUuidService;
        _instanceSummary = instanceSummary;
        _endpointConfig = endpointConfig;
        _deviceConfig = deviceConfig;
        _logger = logger;
    }

    /// <summary>
    /// Retries InitializeInternal every 15 seconds with no limit. That needs a device uuid and an
    /// instance summary, so on a device without a uuid this await does not complete; only a
    /// FileLoadException ends the loop early, by propagating.
    /// </summary>
    public async Task Initialize()
    {
        _logger.Information("BackendApi initialization {baseUrl}...", _endpointConfig.ApiUrl);

        // Retry until it succeeds
        while (!await InitializeInternal())
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
        }

        _logger.Information("BackendApi initialized with baseUrl {url}", _directApiUrl);
    }

    /// <summary>
    /// Registers this machine with the backend and returns the server's answer; no catch, so HTTP
    /// failures reach the caller.
    /// </summary>
    public async Task<CreateDeviceResponse> CreateDevice(SetupData setupData)
    {
        var createDeviceRequest = new CreateDeviceRequest
        {
            // Use name with fallback to Machine name
            CustomerName = setupData.CustomerName ?? Environment.MachineName,
            CustomerKey = setupData.ShopKey,
            InstallerToken = setupData.Token,
            Device = new DeviceOptions
            {
                ComputerUuid = _computerUuidService.Uuid,
                InstallerToken = setupData.Token,
                FolderId = setupData.FolderId,
                CustomerId = setupData.CustomerId,
                PolicyId = setupData.PolicyId,
                CustomerInstalled = true,
                // Use name with fallback to Machine name
                CustomerName = setupData.CustomerName ?? Environment.MachineName,
                Applications = [],
                RequestableAlerts = new[]
                {
                    "app_crash",
                    "bsod",
                    "defrag",
                    "device_manager",
                    "firewall",
                    "low_hd_space",
                    "no_av",
                    "smart_failure"
                }
            }
        };

        // Only identifying fields are logged; the installer token and shop key in the request are
        // left out of the log.
        _logger.Information("Creating device with parameters {params}", JsonConvert.SerializeObject(new
        {
            createDeviceRequest.CustomerName,
            createDeviceRequest.Device.ComputerUuid,
            createDeviceRequest.Device.FolderId,
            createDeviceRequest.Device.CustomerId,
            createDeviceRequest.Device.PolicyId
        }));

        // Plain concatenation assumes ApiUrl has no trailing slash. If the call throws, the local
        // uuid below keeps its old value.
        var answer = await (_endpointConfig.ApiUrl + "/device_api/device")
            .PostJsonAsync(createDeviceRequest)
            .ReceiveJson<CreateDeviceResponse>();

        // The server's uuid replaces the local one, so later calls use the identity the backend
        // assigned.
        _computerUuidService.Uuid = answer.ComputerUuid;

        _logger.Information("Device created {@response}", answer);

        return answer;
    }

    /// <summary>
    /// Looks up a policy id on an admin host derived from ApiUrl; returns 0 when the request or
    /// parsing fails.
    /// </summary>
    public async Task<int> GetPolicyIdByFolderId(int customerId, int folderId)
    {
        try
        {
            var response = await _endpointConfig.ApiUrl
                .Replace("rmm.", "admin.")
                .AppendPathSegments("api/brinefen_device/installers/policy_id.json")
                .SetQueryParam("customer_id", customerId, Flurl.NullValueHandling.Ignore)
                .SetQueryParam("folder_id", folderId, Flurl.NullValueHandling.Ignore)
                .GetJsonAsync<PolicyIdResponse>();

            _logger.Information("policy id response: {@response}", response);

            return response.PolicyId;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to get policy id for folderId {folderId} and customerId {customerId}", folderId, customerId);
            return 0;
        }
    }

    /// <summary>
    /// PUTs to the same device route that CreateDevice POSTs to; the body is logged pre-serialized
    /// as a JSON string, and errors propagate.
    /// </summary>
    public async Task SendSystemInformation(SystemInformationRequest systemInformationRequest)
    {
        var url = _endpointConfig.ApiUrl + "/device_api/device";
        var response = await url.PutJsonAsync(systemInformationRequest);
        _logger.Debug("Sent to {url} with response statusCode: {statusCode} system information {@info}", url,
            response.StatusCode, JsonConvert.SerializeObject(systemInformationRequest));
    }

    /// <summary>
    /// Same PUT route as SendSystemInformation with a different body; errors propagate.
    /// </summary>
    public async Task SendAgentType(AgentTypeRequest agentTypeRequest)
    {
        var url = _endpointConfig.ApiUrl + "/device_api/device";
        var response = await url.PutJsonAsync(agentTypeRequest);
        _logger.Debug("Sent to {url} with response statusCode: {statusCode} system information {@info}", url,
            response.StatusCode, agentTypeRequest);
    }

    /// <summary>
    /// Posts to the per-shop address, then parses the raw response text with Newtonsoft and returns
    /// its Ticket; HTTP or parse errors propagate. Status defaults to "New".
    /// </summary>
    public async Task<Ticket> CreateNewTicket(string subject, string message, string issueType, string userId,
        string ticketTypeId, Dictionary<string, string> properties, string status = "New")
    {
        var createTicketRequest = new CreateTicketRequest
        {
            Uuid = _deviceConfig.DeviceUuid!,
            Status = status,
            Subject = subject,
            Description = message,
            IssueType = issueType,
            UserId = userId,
            TicketTypeId = ticketTypeId,
            Properties = properties
        };

        var response = await (_directApiUrl + "/api/brinefen_device/tickets")
            .PostJsonAsync(createTicketRequest)
            .ReceiveString();

        return JsonConvert.DeserializeObject<CreateTicketResponse>(response)!.Ticket;
    }

    /// <summary>
    /// The request carries the password in clear; the masked form is only used for logging in the
    /// private overload.
    /// </summary>
    public async Task SendRemoteAccessEvent(string remoteAccessUuid, string password, string maskedPassword,
        RemoteAccessEventType eventType)
    {
        var request = new RemoteAccessEvent
        {
            Uuid = _deviceConfig.DeviceUuid!,
            SplashtopUuid = remoteAccessUuid,
            Password = password,
            EventType = eventType
        };

        await SendRemoteAccessEvent("log_event", maskedPassword, request);
    }

    /// <summary>
    /// Anonymous body with snake_case names; no catch, so failures reach the caller.
    /// </summary>
    public async Task NotifySplashtopPermissionsChanged(bool hasPermissions)
    {
        await _directApiUrl
            .AppendPathSegment("/api/brinefen_device/remote_access/permissions_changed", false)
            .PostJsonAsync(new { device_uuid = _deviceConfig.DeviceUuid!, has_permissions = hasPermissions });
    }

    /// <summary>
    /// Clears an alert by its name as category; success is logged through the static Serilog
    /// logger, failures only through the injected one.
    /// </summary>
    public async Task RemoveAlert(AlertInfo alertInfo)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                category = alertInfo.Name
            };

            await _directApiUrl
                .AppendPathSegment("/api/device_api/clear_alert", false)
                .PostJsonAsync(postData);

            Log.Information("Cleaned previously enabled alert: {@alert}", alertInfo);
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to cleanup enabled alert {@alert}", alertInfo);
        }
    }

    /// <summary>
    /// Reports the previous action's id and result and receives the next action in one PUT; on a
    /// first poll both may be null. Any failure yields null.
    /// </summary>
    public async Task<ActionQueueRequest?> GetActionQueueRequest(long? completedActionId = null, object? result = null)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                completed_action_id = completedActionId,
                result
            };

            var response = await (_endpointConfig.ApiUrl + "/device_api/device/action_queue")
                .PutJsonAsync(postData)
                .ReceiveJson<ActionQueueRequest>();

            _logger.Information("Got new action request from ActionQueue {actionRequest}", response);
            return response;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to get new action request from queue with parameters {completedActionId}, result={@result}",
                completedActionId, result);
            return null;
        }
    }

    /// <summary>
    /// Failures are only logged; the result is neither retried nor kept.
    /// </summary>
    public async Task UploadScriptResult(ScriptExecutionResult data)
    {
        try
        {
            await (_endpointConfig.ApiUrl + "/device_api/script_output").PostJsonAsync(data);
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "failed to log script execution data {@data}", data);
        }
    }

    /// <summary>
    /// Asks the backend to fetch the file from the given link; only the link and the name are sent
    /// from here, never file contents.
    /// </summary>
    public async Task<bool> UploadFile(string url, string filename)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                link = url,
                filename
            };

            var response = await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/files/upload_file_from_url", false)
                .PostJsonAsync(postData);

            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "can't upload file {filename} from {url}", filename, url);
            return false;
        }
    }

    /// <summary>
    /// charge_time goes as the strings "true"/"false", not a JSON boolean. The ticket id is its own
    /// path segment, giving .../tickets/{id}/add_timer_entry.
    /// </summary>
    public async Task<bool> AddTimerEntryToTicket(string ticketIdOrNumber, string startTime, int durationMinutes,
        string notes, string userIdOrEmail, bool chargeTime)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                start_time = startTime,
                duration_mins = durationMinutes,
                notes,
                user_id = userIdOrEmail,
                charge_time = chargeTime ? "true" : "false"
            };

            var response = await _directApiUrl!
                .AppendPathSegments("/api/brinefen_device/tickets", ticketIdOrNumber, "add_timer_entry")
                .PostJsonAsync(postData);

            _logger.Information("added timer entry to ticket id={ticketIdOrNumber}, start_at={startAt}, duration={duration}",
                ticketIdOrNumber, startTime, durationMinutes);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to add timer entry to ticket id={ticketIdOrNumber}, start_at={startAt}, duration={duration}",
                ticketIdOrNumber, startTime, durationMinutes);
            return false;
        }
    }

    /// <summary>
    /// PUT to .../tickets/{id} with a status and one custom field name and value.
    /// </summary>
    public async Task<bool> UpdateBrinefenTicket(string ticketIdOrNumber, string status, string customFieldName,
        string customFieldValue)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                status,
                custom_field_name = customFieldName,
                custom_field_value = customFieldValue
            };

            var response = await _directApiUrl!
                .AppendPathSegments("/api/brinefen_device/tickets", ticketIdOrNumber)
                .PutJsonAsync(postData);

            _logger.Information("Ticket was updated id={ticketIdOrNumber}, status={status}, custom field={customFieldName}:{customFieldValue}",
                ticketIdOrNumber, status, customFieldName, customFieldValue);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to update ticket id={ticketIdOrNumber}, status={status}, custom field={customFieldName}:{customFieldValue}",
                ticketIdOrNumber, status, customFieldName, customFieldValue);
            return false;
        }
    }

    /// <summary>
    /// The @ prefix lets the C# keyword serve as the property name, so the JSON key is "event".
    /// </summary>
    public async Task<bool> PostActivityLog(string activityType, string eventName, string message)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                message,
                activity_type = activityType,
                @event = eventName
            };

            var response = await _directApiUrl!
                .AppendPathSegment("/api/brinefen_device/rmm_alerts/log_activity", false)
                .PostJsonAsync(postData);

            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "failed to post log activity {activityType}, {eventName}, {message}",
                activityType, eventName, message);
            return false;
        }
    }

    /// <summary>
    /// Runs InitializeInternal itself so it can work before Initialize has finished; that returns
    /// at once when the address is cached. Null here means no device uuid or summary yet, or a
    /// failed request.
    /// </summary>
    public async Task<ChatAuthorizationResponse?> ChatAuthorize()
    {
        var postData = new
        {
            device_uuid = _deviceConfig.DeviceUuid!
        };

        try
        {
            if (!await InitializeInternal())
            {
                return null;
            }

            var response = await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/cc_jwt", false)
                .PostJsonAsync(postData)
                .ReceiveJson<ChatAuthorizationResponse>();

            _logger.Information("Chat authorization for {postData} succeeded", postData);
            return response;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to chat authorize with {postData}", postData);
            return null;
        }
    }

    /// <summary>
    /// Posts to ApiUrl, not the per-shop address; the alert's name becomes category and its
    /// description becomes event.
    /// </summary>
    public async Task<AlertedTriggerResponse?> CreateAlert(AlertInfo alertInfo)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                category = alertInfo.Name,
                @event = alertInfo.Description
            };

            _logger.Information("sending create alert {@alert}", alertInfo);
            var response = await _endpointConfig.ApiUrl
                .AppendPathSegment("device_api/alert", false)
                .PostJsonAsync(postData)
                .ReceiveJson<AlertedTriggerResponse>();

            _logger.Information("Created alert {@alert}", alertInfo);
            return response;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to create alert {@alert}", alertInfo);
            return null;
        }
    }

    /// <summary>
    /// The link is attached under the fixed name screenshot.jpg; the ticket id is interpolated into
    /// the path string.
    /// </summary>
    public async Task<bool> AttachImageToTicket(string ticketId, string imageUrl)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                link = imageUrl,
                filename = "screenshot.jpg"
            };

            var response = await _directApiUrl!
                .AppendPathSegment($"api/brinefen_device/tickets/{ticketId}/attach_file_url", false)
                .PostJsonAsync(postData);

            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "can't attach image {image} to ticket {ticket}", imageUrl, ticketId);
            return false;
        }
    }

    /// <summary>
    /// Flags go as "1"/"0" strings; by default the comment is hidden and not emailed.
    /// </summary>
    public async Task<bool> AddCommentToTicket(string ticketIdOrNumber, string subject, string comment,
        bool hidden = true, bool doNotEmail = true)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                comment,
                subject,
                hidden = hidden ? "1" : "0",
                do_not_email = doNotEmail ? "1" : "0"
            };

            var response = await _directApiUrl!
                .AppendPathSegments("/api/brinefen_device/tickets", ticketIdOrNumber, "add_comment")
                .PostJsonAsync(postData);

            _logger.Information("added new comment to ticket id={ticketId}, subject={subject}, comment={comment}",
                ticketIdOrNumber, subject, comment);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to add comment to ticket id={ticketId}, subject={subject}, comment={comment}", ticketIdOrNumber,
                subject, comment);
            return false;
        }
    }

    /// <summary>
    /// Properties may be null and is passed as given inside the request object.
    /// </summary>
    public async Task<bool> SendRmmAlert(string title, string description, RmmAlertProperties? properties = null)
    {
        try
        {
            var request = new SendRmmAlertRequest
            {
                DeviceUuid = _deviceConfig.DeviceUuid!,
                Trigger = title,
                Description = description,
                Properties = properties
            };

            var response =
                await _endpointConfig.ApiUrl.AppendPathSegment("/device_api/rmm_alert", false).PostJsonAsync(request);

            _logger.Information("SendRmmAlert result: isSuccess={isSuccess}", response.IsSuccessStatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e,
                "Failed to Send Rmm Alert title={title}, description={description}, properties={@properties}",
                title, description, properties);
            return false;
        }
    }

    /// <summary>
    /// Stores the version as a metric on ApiUrl; failures are only logged.
    /// </summary>
    public async Task SendCurrentVersion(string version)
    {
        try
        {
            _logger.Information("Sending current version {version} to server", version);

            // The value is itself JSON text, e.g. version 1.2.3 gives {"Version":"1.2.3"};
            // newline, carriage-return and backslash characters are stripped from it before it is
            // nested in the body.
            var sendingObject = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                key = "Jalmetec_Client_Version",
                value = JsonConvert.SerializeObject(new { Version = version }).Replace("\n", "").Replace("\r", "").Replace("\\", "")
            };

            await _endpointConfig.ApiUrl.AppendPathSegment("/device_api/metric", false).PostJsonAsync(sendingObject);

            _logger.Debug("Current app version {@sendingObject} successfully sent", sendingObject);
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Error on sending app version");
        }
    }

    /// <summary>
    /// A null device uuid drops the query parameter instead of sending it empty; null result means
    /// the check failed.
    /// </summary>
    public async Task<CheckActiveResponse?> GetActiveStatus()
    {
        try
        {
            return await _endpointConfig.ApiUrl
                .AppendPathSegment("device_api/check_active", false)
                .SetQueryParam("device_uuid", _deviceConfig.DeviceUuid, Flurl.NullValueHandling.Ignore)
                .GetJsonAsync<CheckActiveResponse>();
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to check device status");
            return null;
        }
    }    

    /// <summary>
    /// Posts an empty body; the device uuid travels as the uuid query parameter and is omitted when
    /// null.
    /// </summary>
    public async Task SendBitDefenderInstalledEvent()
    {
        try
        {
            await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/bitdefender_events/install_completed", false)
                .SetQueryParam("uuid", _deviceConfig.DeviceUuid, Flurl.NullValueHandling.Ignore)
                .PostStringAsync(string.Empty);

            _logger.Debug("BitDefender installed event successfully sent");
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to send BitDefender installed event");
        }
    }

    /// <summary>
    /// Sends the two ids from the caller together with the device uuid.
    /// </summary>
    public async Task SendWebRootInstalledEvent(string instanceMid, string deviceMid)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                instance_mid = instanceMid,
                device_mid = deviceMid
            };

            await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/webroot_events/install_completed", false)
                .PostJsonAsync(postData);

            _logger.Debug("WebRoot installed event successfully sent");
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to send WebRoot installed event");
        }
    }

    /// <summary>
    /// close_alert_and_ticket is sent as a JSON boolean, unlike the string flags of the ticket
    /// calls.
    /// </summary>
    public async Task<bool> CloseRmmAlert(string category, bool closeAlertTicket)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                category,
                close_alert_and_ticket = closeAlertTicket
            };

            var response = await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/rmm_alerts/clear_alert", false)
                .PostJsonAsync(postData);

            Log.Information("Cleaned previously enabled alert: {category}", category);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to cleanup enabled alert {category}", category);
            return false;
        }
    }

    /// <summary>
    /// The backend sends the email; this returns false on any exception.
    /// </summary>
    public async Task<bool> SendEmail(string to, string subject, string body)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                to,
                subject,
                body
            };

            var response = await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/emails/send_adhoc_email", false)
                .PostJsonAsync(postData);

            Log.Information("Email to {to} with subject '{subject}' was sent", to, subject);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to send email to {to} with subject '{subject}'", to,
                subject);
            return false;
        }
    }

    /// <summary>
    /// Sets a named field on this device's asset record; returns false on any exception.
    /// </summary>
    public async Task<bool> SetAssetField(string name, string value)
    {
        try
        {
            var postData = new
            {
                device_uuid = _deviceConfig.DeviceUuid!,
                name,
                value
            };

            var response = await _directApiUrl!
                .AppendPathSegment("api/brinefen_device/custom_fields/set_asset_field", false)
                .PostJsonAsync(postData);

            Log.Information("Field {name} was set to '{value}'", name, value);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to set field {name} to '{value}'", name, value);
            return false;
        }
    }

    /// <summary>
    /// Builds the per-shop address at most once and reports whether it is available; exceptions
    /// other than FileLoadException become false.
    /// </summary>
    private async Task<bool> InitializeInternal()
    {
        try
        {
            // Without a device uuid the address is not built, so Initialize keeps retrying until a
            // uuid appears.
            if (string.IsNullOrEmpty(_deviceConfig.DeviceUuid))
            {
                return false;
            }

            // A cached address short-circuits, so repeated calls cost no request.
            if (!string.IsNullOrEmpty(_directApiUrl))
            {
                return true;
            }

            // DirectApiUrl wins over ApiUrl when set; a malformed value makes new Uri throw, which
            // the general catch turns into false.
            var url = new Uri(!string.IsNullOrWhiteSpace(_endpointConfig.DirectApiUrl)
                ? _endpointConfig.DirectApiUrl
                : _endpointConfig.ApiUrl);

            // skip first 'rmm.' part
            var mainDomain = string.Join(".", url.Host.Split('.').Skip(1));

            // A null summary leaves the address unset and reports failure so the caller can retry.
            var summary = await _instanceSummary.GetInstanceSummary(false);
            if (summary == null)
            {
                return false;
            }

            _directApiUrl = $"https://{summary.Shop.SubDomain}.{mainDomain}";
            _logger.Information("Backend API initialized");

            return true;
        }
        catch (FileLoadException e)
        {
            // Rethrown rather than turned into false, so Initialize's loop ends and the caller
            // sees it.
            _logger.Error(e, "Failed to load assembly. Restarting...");
            throw;
        }
        catch (Exception e)
        {
            // Any other error, network ones included, counts as not yet initialized.
            _logger.FlurlAsWarningOtherwiseError(e, "Failed to initialize Backend API");
            return false;
        }
    }

    /// <summary>
    /// Builds remote_access/{path} on the per-shop address, logs the event with the masked password
    /// in place of the real one, then posts the full event including the clear password.
    /// </summary>
    private async Task SendRemoteAccessEvent(string path, string maskedPassword, RemoteAccessEvent remoteAccessEvent)
    {
        var url = _directApiUrl.AppendPathSegment("/api/brinefen_device/remote_access/" + path, false);
        _logger.Information("send splashtop event to '{url}': {@event}", url,
            new
            {
                remoteAccessEvent.Uuid,
                remoteAccessEvent.EventType,
                remoteAccessEvent.SplashtopUuid,
                Password = maskedPassword
            });
        await url.PostJsonAsync(remoteAccessEvent);
    }

    private static string? MaskedPassword(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return password;
        }

        string maskedPassword;

        if (password.Length > 4)
        {
            maskedPassword = password.Substring(0, 2) +
                             string.Join("", Enumerable.Repeat("*", password.Length - 4)) +
                             password.Substring(password.Length - 2);
        }
        else
        {
            maskedPassword = string.Join("", Enumerable.Repeat("*", password.Length));
        }

        return maskedPassword;
    }
}
