/*
 * Turns a duration in seconds into English text such as "1 hour 2 minutes and 5 seconds". The
 * TimeSpan and int overloads funnel into the double version. It peels off months, days, hours,
 * minutes and seconds from largest to smallest, keeping the remainder each time, and skips any
 * unit that is zero. Fractions of a second are dropped, so input under one second yields an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CSharpFunctionalExtensions;
using DurationWithResult = CSharpFunctionalExtensions.Result<System.TimeSpan, string>;

namespace ZenveVia.Common.Tools.Extensions
{
    public static class ToHumanReadable
    {
        /// <summary>
        /// 2592000 is 30 × 86400, so a month here is always 30 days.
        /// </summary>
        const int SecondsInMonth = 2592000;
        const int SecondsInDay = 86400;
        const int SecondsInHour = 3600;
        const int SecondsInMinute = 60;

        public static string ToReadableTime(this TimeSpan timeSpan)
        {
            return ToReadableTime(timeSpan.TotalSeconds);
        }

        public static string ToReadableTime(this int seconds)
        {
            return ToReadableTime((double)seconds);
        }

        public static string ToReadableTime(this double seconds)
        {
            // Negative durations throw. Zero and other sub-second values fall through every branch
            // and produce no units.
            if (seconds < 0)
            {
                throw new ArgumentOutOfRangeException($"{seconds} is not a valid number for conversion using ToReadableTime()");
            }

            var timeUnits = new List<string>();

            double remainingSeconds = seconds;
            if (remainingSeconds >= SecondsInMonth)
            {
                // The cast truncates before dividing, and % keeps the fraction. For example, 90.7
                // seconds gives 1 minute with 30.7 remaining, which later becomes 30 seconds.
                int units = (int)remainingSeconds / SecondsInMonth;
                remainingSeconds = remainingSeconds % SecondsInMonth;
                timeUnits.Add(AppendTimeFormat(units, "month"));
            }

            if (remainingSeconds >= SecondsInDay)
            {
                int units = (int)remainingSeconds / SecondsInDay;
                remainingSeconds = remainingSeconds % SecondsInDay;
                timeUnits.Add(AppendTimeFormat(units, "day"));
            }

            if (remainingSeconds >= SecondsInHour)
            {
                int units = (int)remainingSeconds / SecondsInHour;
                remainingSeconds = remainingSeconds % SecondsInHour;
                timeUnits.Add(AppendTimeFormat(units, "hour"));
            }

            if (remainingSeconds >= SecondsInMinute)
            {
                int units = (int)remainingSeconds / SecondsInMinute;
                remainingSeconds = remainingSeconds % SecondsInMinute;
                timeUnits.Add(AppendTimeFormat(units, "minute"));
            }

            if (remainingSeconds >= 1)
            {
                timeUnits.Add(AppendTimeFormat((int)remainingSeconds, "second"));
            }

            var humanReadableString = new StringBuilder();
            // "and " goes before the last unit only when there is more than one unit. For example,
            // 3725 seconds gives ["1 hour ", "2 minutes ", "5 seconds "], which becomes "1 hour 2
            // minutes and 5 seconds " before the Trim.
            for (var i = 0; i < timeUnits.Count; i++)
            {
                var distanceFromEnd = timeUnits.Count - i;
                if (timeUnits.Count > 1 && distanceFromEnd == 1)
                {
                    humanReadableString.Append("and ");
                }

                humanReadableString.Append(timeUnits[i]);
            }

            return humanReadableString.ToString().Trim();
        }

        private static string AppendTimeFormat(int amount, string measurement)
        {
            // An amount of 1 gets the singular form and every other amount the plural. Each piece
            // ends with a space that the joining loop relies on.
            return amount switch {
                0 => "",
                1 => $"{amount} {measurement} ",
                _ => $"{amount} {measurement}s ",
            };
        }
    }
}
