/*
 * Contract for creating tickets and fetching an optional logo bitmap, both driven by a
 * contact-form policy.
 */
using Avalonia.Media.Imaging;
using EvroBex.Contracts.Models;

namespace EvroBex.UI.Services;

public interface ITicketService
{
    Task<CreateTicketResult> CreateTicket(CreateTicketParams createTicketParams, ContactFormPolicy policy);
    Task<Bitmap?> GetLogo(ContactFormPolicy policy);
}
