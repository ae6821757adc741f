/*
 * Pairs a time window with a usage percentage for alerting.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class AlertOnUsage
    {
        /// <summary>
        /// The wire key is time, while the property name says seconds.
        /// </summary>
        [DataMember(Name = "time")]
        public int PeriodInSec { get; set; }

        [DataMember(Name = "percent")]
        public int Percent { get; set; }
    }
}
