/*
 * Holds a boot delay and a schedule for application management.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class ApplicationManagementPolicy
    {
#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        /// <summary>
        /// Nullable, so a missing delay stays distinct from a delay of zero minutes.
        /// </summary>
        [DataMember(Name = "boot_delay_minutes")]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public int? BootDelayInMins { get; set; }

        [DataMember(Name = "schedule")]
        public ScheduleSettings Schedule { get; set; }
    }
}
