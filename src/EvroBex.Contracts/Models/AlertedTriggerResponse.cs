/*
 * Reads a JSON id that stays null when the key is absent or null.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models
{
    public class AlertedTriggerResponse
    {
        [JsonProperty("id")]
        public int? Id { get; set; }
    }
}
