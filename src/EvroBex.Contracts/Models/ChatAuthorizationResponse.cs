/*
 * Reads a chat token and numeric account and asset ids from a JSON response.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models
{
    public class ChatAuthorizationResponse
    {
        /// <summary>
        /// The key is the capitalized Token, unlike the snake_case keys beside it.
        /// </summary>
        [JsonProperty("Token")]
        public string Token { get; set; }

        [JsonProperty("account_id")]
        public long AccountId { get; set; }

        [JsonProperty("asset_id")]
        public long AssetId { get; set; }
    }
}
