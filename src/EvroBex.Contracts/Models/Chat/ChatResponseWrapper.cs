/*
 * Wraps a ChatResponse under a Response property, which is null until set.
 */
namespace EvroBex.Contracts.Models.Chat
{
    public class ChatResponseWrapper
    {
        public ChatResponse Response { get; set; }
    }
}
