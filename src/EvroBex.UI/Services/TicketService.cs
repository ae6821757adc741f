using Avalonia.Media.Imaging;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;

namespace EvroBex.UI.Services;

/// <summary>
///     Creates a ticket through the service, with a picture of the screen when asked and allowed
/// </summary>
public class TicketService : ITicketService
{
    private readonly ILogger logger;
    private readonly BrinefenMainServiceConnection connection;
    private readonly IScreenshotService screenshotService;
    private readonly IMacosPermissionsService permissionsService;

    public TicketService(ILogger logger, BrinefenMainServiceConnection connection, IScreenshotService screenshotService, IMacosPermissionsService permissionsService)
    {
        this.logger = logger;
        this.connection = connection;
        this.screenshotService = screenshotService;
        this.permissionsService = permissionsService;
    }

    public async Task<CreateTicketResult> CreateTicket(CreateTicketParams createTicketParams, ContactFormPolicy policy)
    {
        byte[] image = null;
        if (createTicketParams.ToTakeScreenshot)
        {
            if (!await permissionsService.IsScreenRecordingGranted())
            {
                return CreateTicketResult.ScreenRecordIsNotAllowed;
            }

            image = await screenshotService.GetScreenshot();
        }

        try
        {
            var ticket = await connection.CreateNewTicket(new CreateNewTicketRequest
            {
                Subject = createTicketParams.Subject,
                Description = createTicketParams.Description,
                Name = createTicketParams.Name,
                Email = createTicketParams.Email,
                Number = createTicketParams.Number,
                Image = image,
                Policy = policy
            });
            logger.Information("Ticket {number} created", ticket?.Number);
            return ticket != null ? CreateTicketResult.Success : CreateTicketResult.Failure;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to create a ticket");
            return CreateTicketResult.Failure;
        }
    }

    public async Task<Bitmap?> GetLogo(ContactFormPolicy policy)
    {
        if (string.IsNullOrEmpty(policy?.LogoUrl))
        {
            return null;
        }

        try
        {
            using var http = new HttpClient();
            return new Bitmap(new MemoryStream(await http.GetByteArrayAsync(policy.LogoUrl)));
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to get the contact form logo {url}", policy.LogoUrl);
            return null;
        }
    }
}
