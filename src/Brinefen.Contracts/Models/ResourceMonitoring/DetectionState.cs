/*
 * Records when a condition was first seen and whether a notification has gone out for it.
 */
using System;

namespace Brinefen.Contracts.Models.ResourceMonitoring
{
    public class DetectionState
    {
        /// <summary>
        /// Takes the local time at construction, with its offset, unless a later assignment
        /// overwrites it.
        /// </summary>
        public DateTimeOffset FirstDetected { get; set; } = DateTimeOffset.Now;
        public bool HasSentNotification { get; set; }
    }
}
