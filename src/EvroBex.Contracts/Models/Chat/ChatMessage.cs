/*
 * Carries one chat message as it appears in JSON, mapping the snake_case keys onto properties;
 * ChatResponse holds a list of these.
 */
using System;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.Chat
{
    public class ChatMessage
    {
        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("interaction_id")]
        public int InteractionId { get; set; }

        [JsonProperty("account_id")]
        public string AccountId { get; set; }
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("local_id")]
        public string LocalId { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        [JsonProperty("asset_id")]
        public string AssetId { get; set; }

        /// <summary>
        /// The inserted_at value is stored as deserialized, with no time zone conversion, unlike
        /// the last-read time in ChatResponse.
        /// </summary>
        [JsonProperty("inserted_at")]
        public DateTime TimeStamp { get; set; }
    }
}
