/*
 * Wraps a scan schedule with two tick times and a count of misses, none of which is serialized.
 */
using System;

namespace EvroBex.Contracts.Models
{
    public class EmsisoftScanScheduleSettings
    {
        /// <summary>
        /// Stores the schedule without a null check. The schedule reference cannot be replaced
        /// afterward.
        /// </summary>
        public EmsisoftScanScheduleSettings(EmsisoftScanSchedule scanSchedule)
        {
            Schedule = scanSchedule;
        }

        public EmsisoftScanSchedule Schedule { get; }

        public DateTime StartTick { get; set; }

        public DateTime EndTick { get; set; }

        public int MissedCount { get; set; }
    }
}
