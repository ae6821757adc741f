/*
 * Answers RunAlert desktop requests. It finds the registered alert whose Name matches the
 * requested name and invokes it. It then replies with the result, tagged with the request's
 * message id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Models;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;

namespace EvroBex.Svc.Services.Alerts;

public class AlertDesktopMessageHandler : IDesktopMessageHandler
{
    private readonly ILogger logger;
    /// <summary>
    /// Copied to an array once, at construction.
    /// </summary>
    private readonly AlertBase[] alerts;

    public DesktopMessageTypes[] MessageTypes => new[] { DesktopMessageTypes.RunAlert };

    public AlertDesktopMessageHandler(ILogger logger, System.Collections.Generic.IEnumerable<AlertBase> alerts)
    {
        this.logger = logger;
        this.alerts = alerts.ToArray();
    }

    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        // Set before the try so the catch can log the name, even when reading the request fails.
        string alertName = string.Empty;

        try
        {
            var alertRequest = message.To<RunAlertRequest>();
            alertName = alertRequest.AlertName;
            logger.Information("Custom running of {alertName}", alertName);

            // Exact, case-sensitive match; when names repeat, only the first alert runs.
            var alert = alerts.FirstOrDefault(p => p.Name == alertName);
            if (alert == null)
            {
                // An unknown name still gets a reply, with no AlertInfo.
                await connection.SendMessage(DesktopMessageTypes.RunAlert, new RunAlertResponse(), message.MessageId);
                return;
            }

            // Invoke returns null on failure, so the reply may carry a null AlertInfo.
            var result = await alert.Invoke();

            await connection.SendMessage(DesktopMessageTypes.RunAlert, new RunAlertResponse
            {
                AlertInfo = result,
            }, message.MessageId);
        }
        catch (Exception ex)
        {
            // Failures, including send failures, are only logged, and no reply is sent.
            logger.Information(ex, "Failed to complete custom running of alert {alertName}", alertName);
        }
    }
}
