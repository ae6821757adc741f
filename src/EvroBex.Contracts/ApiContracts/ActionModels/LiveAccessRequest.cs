/*
 * Holds one integer end time, serialized to JSON under live_access_ends_at.
 */
using Newtonsoft.Json;

using EvroBex.Contracts.Models;

namespace EvroBex.Contracts.ApiContracts.ActionModels
{
    public class LiveAccessRequest
    {
        [JsonProperty("live_access_ends_at")]
        public int EndTime { get; set; }
    }
}
