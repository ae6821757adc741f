/*
 * Describes one scan schedule: its frequency, scan type, day and hour, and quarantine and silent
 * flags. Newtonsoft handles the whole type through the class-level EmsisoftScanScheduleConverter
 * instead of its default contract. The EnumMember values give the lowercase wire strings used by
 * the DataContract serializer.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using EvroBex.Contracts.JsonConverters;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    [JsonConverter(typeof(EmsisoftScanScheduleConverter))]
    public class EmsisoftScanSchedule
    {
        /// <summary>
        /// Daily has the value 0, so an unset frequency reads as Daily.
        /// </summary>
        [DataContract]
        public enum ScanFrequency
        {
            [EnumMember(Value = "daily")]
            Daily,

            [EnumMember(Value = "weekly")]
            Weekly
        }

        /// <summary>
        /// Full has the value 0, so an unset scan type reads as Full.
        /// </summary>
        [DataContract]
        public enum ScanType
        {
            [EnumMember(Value = "full")]
            Full,

            [EnumMember(Value = "quick")]
            Quick,

            [EnumMember(Value = "smart")]
            Smart
        }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "freq")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ScanFrequency Frequency { get; set; }

        [DataMember(Name = "scan_type")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public ScanType Type { get; set; }

        /// <summary>
        /// WeekDay and DayHour are plain ints, and no range is checked here.
        /// </summary>
        [DataMember(Name = "week_day")]
        public int WeekDay { get; set; }

        [DataMember(Name = "day_hour")]
        public int DayHour { get; set; }

        [DataMember(Name = "quarantine")]
        public bool Quarantine { get; set; }

        [DataMember(Name = "silent")]
        public bool Silent { get; set; }
    }
}
