/*
 * Shape of the server reply to a sent chat message: status text plus assigned ids.
 */
namespace EvroBex.Svc.Services.Chat;

internal class ChatMessageReply
{
    public string Status { get; set; }
    public ResponseImpl Response { get; set; }

    public class ResponseImpl
    {
        public int Id { get; set; }
        public int InteractionId { get; set; }
    }
}
