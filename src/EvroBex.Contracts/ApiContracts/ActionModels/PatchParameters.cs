/*
 * JSON shape for a patch request: a single update id, KB numbers, an install-all switch and a list
 * of update ids.
 */
namespace EvroBex.Contracts.ApiContracts.ActionModels
{
    using Newtonsoft.Json;

    /// <summary>
    /// Has no access modifier, so it is internal to its assembly.
    /// </summary>
    class PatchParameters
    {
        [JsonProperty("update_id")]
        public string UpdateId { get; set; }

        [JsonProperty("kbs")]
        public string[] KBs { get; set; }

        [JsonProperty("install_all")]
        public bool InstallAll { get; set; }

        [JsonProperty("update_ids")]
        public string[] UpdateIds { get; set; }
    }
}
