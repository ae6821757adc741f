/*
 * Message object that carries a single ChatTypingNotice and no other data.
 */
using EvroBex.Contracts.Models.Chat;

namespace EvroBex.Contracts.Desktop.Messages
{
    public class ChatTypingNoticeChanged
    {
        public ChatTypingNotice Notice { get; set; }
    }
}
