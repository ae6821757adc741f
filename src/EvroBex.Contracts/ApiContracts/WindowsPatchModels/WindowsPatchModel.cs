/*
 * Models Windows update data. AvailableUpdate and InstalledUpdate describe single updates with
 * camelCase JSON keys, InstalledUpdatesResponse wraps a list of installed ones, and
 * UpdatesInformation groups both under "available" and "installed". Category and RebootBehavior go
 * through StringEnumSafeConverter. Arrays and collections start empty rather than null, so callers
 * can enumerate them unless the JSON explicitly sets them to null.
 */
using Brinefen.Contracts.Models;

using EvroBex.Contracts.JsonConverters;
using EvroBex.Contracts.Models;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace EvroBex.Contracts.ApiContracts.WindowsPatchModels
{
    public class AvailableUpdate
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Category is a flags enum, so one value can hold several categories, for example 2 | 4 =
        /// 6.
        /// </summary>
        [JsonProperty("category")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchCategory Category { get; set; }

        [JsonProperty("msrcSeverity")]
        public string MsrcSeverity { get; set; }

        /// <summary>
        /// Starts as an empty array; an update with no KB numbers keeps it empty.
        /// </summary>
        [JsonProperty("kbs")]
        public string[] KBs { get; set; } = new string[0];

        [JsonProperty("urls")]
        public string[] Urls { get; set; } = new string[0];

        [JsonProperty("isMandatory")]
        public bool IsMandatory { get; set; }

        [JsonProperty("isHidden")]
        public bool IsHidden { get; set; }

        [JsonProperty("rebootBehavior")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public RebootBehavior RebootBehavior { get; set; }
    }

    /// <summary>
    /// Updates has no JsonProperty, so Newtonsoft uses the property name "Updates" as its key.
    /// </summary>
    public class InstalledUpdatesResponse
    {
        public List<InstalledUpdate> Updates { get; set; } = new List<InstalledUpdate>(0);
    }

    public class InstalledUpdate
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// An installed update carries one KB string where AvailableUpdate carries an array.
        /// </summary>
        [JsonProperty("kb")]
        public string KB { get; set; }

        [JsonProperty("category")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public WindowsPatchCategory Category { get; set; }

        /// <summary>
        /// Nullable, so an installed update without a reported date stays null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("installDate")]
        public DateTime? InstallDate { get; set; }
    }

    /// <summary>
    /// Uses DataContract rather than JsonProperty; under DataContract only DataMember members are
    /// serialized.
    /// </summary>
    [DataContract]
    public class UpdatesInformation
    {
        [DataMember(Name = "available")]
        public ICollection<AvailableUpdate> Available { get; set; } = new List<AvailableUpdate>();

        [DataMember(Name = "installed")]
        public ICollection<InstalledUpdate> Installed { get; set; } = new List<InstalledUpdate>();
    }
}
