using System;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Used to periodically execute a callback.
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// Changes the start time and the interval between method invocations for a timer, using
        /// <see cref="TimeSpan" /> values to measure time intervals.
        /// </summary>
        /// <param name="dueTime">
        /// The amount of time to delay before the invoking the callback method specified when the <see cref="ITimer" />
        /// was constructed, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to prevent the timer from restarting.
        /// Specify zero to restart the timer immediately.
        /// </param>
        /// <param name="period">
        /// The time interval between invocations of the callback method specified when the <see cref="ITimer" />
        /// was constructed, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to disable periodic signaling.
        /// </param>
        void Change(TimeSpan dueTime, TimeSpan period);

        /// <summary>
        /// Prevents the timer from raising any further times.  
        /// </summary>
        void Stop();
    }
}
