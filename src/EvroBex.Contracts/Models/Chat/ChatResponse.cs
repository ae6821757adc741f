/*
 * Carries one page of chat messages for an interaction, with nullable paging ids and size that
 * stay null when their keys are absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.Chat
{
    public class ChatResponse
    {
        [JsonProperty("messages")]
        public List<ChatMessage> Messages { get; set; }

        [JsonProperty("page_end_id")]
        public int? PageEndId { get; set; }

        [JsonProperty("page_size")]
        public int? PageSize { get; set; }

        [JsonProperty("page_start_id")]
        public int? PageStartId { get; set; }

        [JsonProperty("interaction_id")]
        public int InteractionId { get; set; }

        [JsonProperty("asset_last_read_at")]
        public DateTime? InteractionLastReadAt
        {
            get => interactionLastReadAt;
            // The setter treats the incoming value as UTC and stores it in local time, so 12:00
            // UTC on a UTC+2 machine is read back as 14:00; null stays null.
            set => interactionLastReadAt = value != null
                                               ? TimeZoneInfo.ConvertTimeFromUtc(value.Value,
                                                                                 TimeZoneInfo.Local)
                                               : (DateTime?) null;
        }

        private DateTime? interactionLastReadAt;
    }
}
