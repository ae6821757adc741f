/*
 * Describes a script to run: id, body, name, type, run-as account, required files and a time limit
 * in minutes, each under a snake_case JSON key.
 */
using Newtonsoft.Json;
using EvroBex.Contracts.Models;

using System.Collections.Generic;

namespace EvroBex.Contracts.ApiContracts.ActionModels
{
    public class ScriptSettings
    {
        [JsonProperty("script_id")]
        public int Id { get; set; }

        [JsonProperty("script_body")]
        public string Body { get; set; }

        [JsonProperty("script_name")]
        public string Name { get; set; }

        [JsonProperty("script_type")]
        public string Type { get; set; }

        [JsonProperty("script_run_as")]
        public string RunAs { get; set; }

        [JsonProperty("required_files")]
        public List<RequiredFile> RequiredFiles { get; set; }

        /// <summary>
        /// An int has no null, so if script_max_run_minutes is absent from the JSON this stays 0.
        /// </summary>
        [JsonProperty("script_max_run_minutes")]
        public int MaxRunMinutes { get; set; }
    }
}
