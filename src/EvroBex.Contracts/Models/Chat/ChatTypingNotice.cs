/*
 * Carries a JSON typing notice: a typing flag with the client and user_id strings that accompany
 * it.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.Chat
{
    public class ChatTypingNotice
    {
        [JsonProperty("typing")]
        public bool Typing { get; set; }

        [JsonProperty("client")]
        public string Client { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }
    }
}
