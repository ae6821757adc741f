/*
 * Handles desktop requests to open a support ticket. Invoke converts the incoming message into a
 * request and hands its fields to CreateNewTicket. That method creates the ticket through the
 * backend API, optionally uploads a screenshot and attaches its URL, and then adds a comment with
 * the caller's contact details. Failures in the screenshot or contact steps are only logged, so
 * the created ticket is still returned. A failure in creation itself reaches Invoke, which logs it
 * and replies with null.
 */
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Models;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

#nullable disable

namespace EvroBex.Svc.Services;

public class TicketsService(ILogger logger, IFilePusher filePusher,  IBackendApi backendApi, IDeviceConfig deviceConfig) : IDesktopMessageHandler
{
    private readonly ILogger logger = logger;
    private readonly IBackendApi backendApi = backendApi;
    private readonly IFilePusher filePusher = filePusher;
    private readonly IDeviceConfig deviceConfig = deviceConfig;

    private async Task<Ticket> CreateNewTicket(string subject, string description, string name, string email, string number, byte[] image, ContactFormPolicy policy)
    {
        // A null policy sends null for every policy-derived field; the ticket is always created
        // with status "New".
        Ticket response = await backendApi.CreateNewTicket(subject, description, policy?.TicketProblemType, policy?.UserId?.ToString(), policy?.TicketTypeId?.ToString(), policy?.CustomFields, "New");

        if (image != null)
        {
            try
            {
                var uploadedImage = await filePusher.Upload(image, "screenshot.jpg", "image/jpeg");
                // If the upload returns null, a null URL is passed on.
                await backendApi.AttachImageToTicket(response.ID.ToString(), uploadedImage?.Url);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to attach screenshot to ticket {ticket}", response.ID);
            }
        }

        try
        {
            // Null name, email or number interpolate as empty text after their labels.
            var contactInfo = $"Contact info:\r\n Name: {name}\r\n"
                                     + $" Email: {email}\r\n"
                                     + $" Phone: {number}";

            await backendApi.AddCommentToTicket(response.ID.ToString(), subject, contactInfo, true, true);
            logger.Information("Ticket created {@ticket}", response);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to contact info to ticket {ticket}", response.ID);
        }

        return response;
    }

    /// <summary>
    /// This handler is routed only the CreateNewTicket message type.
    /// </summary>
    public DesktopMessageTypes[] MessageTypes => [DesktopMessageTypes.CreateNewTicket];
    
    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        try
        {
            var request = message.To<CreateNewTicketRequest>();
            var ticket = await CreateNewTicket(request.Subject, request.Description, request.Name, request.Email, request.Number, request.Image,
                request.Policy);
            // Replying with the original MessageId lets the requester match the answer to its
            // request.
            await connection.SendMessage(DesktopMessageTypes.CreateNewTicket, ticket, message.MessageId);
        }
        catch (Exception err)
        {
            logger.FlurlAsWarningOtherwiseError(err, "can't create new ticket");
            // The null payload tells the requester that creation failed.
            await connection.SendMessageSafe(DesktopMessageTypes.CreateNewTicket, null, message.MessageId);
        }
    }
}
