using System;
using System.Collections.Generic;

namespace EvroBex.Tools
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Multiplies the time-span by a specified factor.
        /// </summary>
        /// <param name="span">The time-span to multiply.</param>
        /// <param name="factor">The factor to multiply with.</param>
        public static TimeSpan Multiply(this TimeSpan span, int factor)
        {
            return new TimeSpan(span.Ticks * factor);
        }

        /// <summary>
        /// Multiplies the time-span by a specified factor.
        /// </summary>
        /// <param name="span">The time-span to multiply.</param>
        /// <param name="factor">The factor to multiply with.</param>
        public static TimeSpan Multiply(this TimeSpan span, float factor)
        {
            return new TimeSpan((long)(span.Ticks * factor));
        }

        /// <summary>
        /// Multiplies the time-span by a specified factor.
        /// </summary>
        /// <param name="span">The time-span to multiply.</param>
        /// <param name="factor">The factor to multiply with.</param>
        public static TimeSpan Multiply(this TimeSpan span, double factor)
        {
            return new TimeSpan((long)(span.Ticks * factor));
        }

        /// <summary>
        /// For useful messages.. you know
        /// </summary>
        public static string ToHumanReadableString(this TimeSpan span)
        {
            var res = new List<string>();
            if (span.Days > 0)
            {
                var plural = span.Days == 1 ? "" : "s"; // Gotta love English
                res.Add(string.Format("{0} day" + plural, span.Days));
            }

            if (span.Hours > 0)
            {
                var plural = span.Hours == 1 ? "" : "s";
                res.Add(string.Format("{0} hour" + plural, span.Hours));
            }

            if (span.Minutes > 0)
            {
                var plural = span.Minutes == 1 ? "" : "s";
                res.Add(string.Format("{0} minute" + plural, span.Minutes));
            }

            if (span.Seconds > 0)
            {
                var plural = span.Seconds == 1 ? "" : "s";
                res.Add(string.Format("{0} second" + plural, span.Seconds));
            }

            if (span.Milliseconds > 0)
            {
                var plural = span.Milliseconds == 1 ? "" : "s";
                res.Add(string.Format("{0} millisecond" + plural, span.Milliseconds));
            }

            return string.Join(" ", res);
        }
    }
}
