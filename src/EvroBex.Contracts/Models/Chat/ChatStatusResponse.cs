/*
 * Holds a chat status that is null when no status was given.
 */
namespace EvroBex.Contracts.Models.Chat
{
    public class ChatStatusResponse
    {
        public ChatStatus? Status { get; set; }
    }
}
