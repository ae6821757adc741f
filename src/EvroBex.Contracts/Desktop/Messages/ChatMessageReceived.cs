/*
 * Message object that carries a single ChatMessage and no other data.
 */
using EvroBex.Contracts.Models.Chat;

namespace EvroBex.Contracts.Desktop.Messages
{
    public class ChatMessageReceived
    {
        public ChatMessage Message { get; set; }
    }
}
