using System;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Creates instances of <see cref="ITimer" />.
    /// </summary>
    public interface ITimerFactory
    {
        /// <summary>
        /// Creates a timer that does not fire until ITimer.Change is called. SystemTime passes
        /// Timeout.InfiniteTimeSpan for both dueTime and period, so the callback cannot run before
        /// the caller is ready.
        /// </summary>
        ITimer CreateTimer(Action callback);

        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.Threading.Timer" /> class, using <see cref="TimeSpan" />
        /// values to measure time intervals.
        /// </summary>
        /// <param name="callback">
        /// A delegate representing a method to be executed.
        /// </param>
        /// <param name="dueTime">
        /// The amount of time to delay before callback is invoked, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to prevent the timer from starting.
        /// Specify zero (0) to start the timer immediately.
        /// </param>
        /// <param name="period">
        /// The time interval between invocations of callback, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to disable periodic signaling.
        /// </param>
        /// <returns>
        /// An ITimer that can be used to cancel execution of the callback or to modify the timer learning.
        /// </returns>
        ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period);

        /// <summary>
        /// Same as the callback-only overload: the timer stays idle until Change. The state is
        /// handed to every invocation, so the callback needs no closure. It is passed as it is, so
        /// a reference-type state is shared across calls.
        /// </summary>
        ITimer CreateTimer<TState>(Action<TState> callback, TState state);

        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.Threading.Timer" /> class, using <see cref="TimeSpan" />
        /// values to measure time intervals.
        /// </summary>
        /// <param name="callback">
        /// A delegate representing a method to be executed.
        /// </param>
        /// <param name="dueTime">
        /// The amount of time to delay before callback is invoked, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to prevent the timer from starting.
        /// Specify zero (0) to start the timer immediately.
        /// </param>
        /// <param name="period">
        /// The time interval between invocations of callback, in milliseconds.
        /// Specify <see cref="F:System.Threading.Timeout.InfiniteTimeSpan" /> to disable periodic signaling.
        /// </param>
        /// <typeparam name="TState">The type of the state object.</typeparam>
        /// <returns>
        /// An ITimer that can be used to cancel execution of the callback or to modify the timer learning.
        /// </returns>
        ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period);
    }
}
