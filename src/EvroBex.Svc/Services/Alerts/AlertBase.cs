/*
 * Runs one named alert check and keeps a backend alert in step with it. A subclass supplies Check,
 * which reports whether the alert is active now. Invoke compares that result with the last one
 * stored under the alert's name. It creates a backend alert when the alert becomes active and
 * removes it when the alert stops being active. It then stores the new result. Any exception is
 * logged and turns the result into null.
 */
using System;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using System.Threading.Tasks;

namespace EvroBex.Svc.Services.Alerts;

public abstract class AlertBase
{
    protected readonly ILogger logger;
    private readonly IBackendApi backendApi;
    /// <summary>
    /// Indexed by alert name; an entry is null until a result has been stored for that name.
    /// </summary>
    private readonly IAlertStorage alertStorage;

    public abstract string Name { get; }
    public abstract bool Clearable { get; }

    /// <summary>
    /// Only computes the current state; Invoke handles storage and backend calls.
    /// </summary>
    public abstract Task<AlertInfo> Check();

    /// <summary>
    ///     The result of a check made now: alerted now when active
    /// </summary>
    protected AlertInfo CheckResult(bool isActive, string description) => new()
    {
        Name = Name,
        Description = description,
        IsActive = isActive,
        LastCheckedAt = DateTime.UtcNow,
        LastAlertedAt = isActive ? DateTime.UtcNow : null
    };

    protected AlertBase(ILogger logger, IBackendApi backendApi, IAlertStorage alertStorage)
    {
        this.logger = logger;
        this.backendApi = backendApi;
        this.alertStorage = alertStorage;
    }

    /// <summary>
    /// Returns the checked info, or null if Check or a backend call throws; in that case storage is
    /// not updated, so the next run compares against the older entry.
    /// </summary>
    public async Task<AlertInfo> Invoke()
    {
        try
        {
            logger.Information("Begin alert [{alertName}] invocation.", Name);
            var alertInfo = await Check();
            await (alertInfo.IsActive ? OnAlertFired(alertInfo) : OnAlertNotFired(alertInfo));
            return alertInfo;
        }
        catch (Exception ex)
        {
            logger.FlurlAsWarningOtherwiseError(ex, "Can't invoke alert {alertName}", Name);
        }

        return null;
    }

    /// <summary>
    /// CheckResult leaves LastAlertedAt null for inactive results, so the stored time is carried
    /// forward. A backend removal happens only on an active-to-inactive change: stored active, now
    /// inactive gives one RemoveAlert; the next inactive run finds an inactive entry and skips it.
    /// </summary>
    private async Task OnAlertNotFired(AlertInfo alertInfo)
    {
        if (alertStorage[alertInfo.Name] != null)
        {
            alertInfo.LastAlertedAt = alertStorage[alertInfo.Name].LastAlertedAt;
        }

        if (alertStorage[alertInfo.Name]?.IsActive ?? false)
        {
            await backendApi.RemoveAlert(alertInfo);
            logger.Information("Alert [{name}] not removed from rmm.", Name);
        }

        // Stored under this alert's Name; for results built by CheckResult it equals
        // alertInfo.Name.
        alertStorage[Name] = alertInfo;
    }

    private async Task OnAlertFired(AlertInfo alertInfo)
    {
        // A missing or inactive entry means the alert is newly active; repeated active checks
        // create no further backend alerts.
        if (alertStorage[alertInfo.Name]?.IsActive != true)
        {
            var result = await backendApi.CreateAlert(alertInfo);
            alertInfo.Id = result.Id;
            logger.Information("Alert [{name}] added to rmm with id [{id}].", Name, alertInfo.Id);
        }

        alertStorage[Name] = alertInfo;
    }
}
