using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Used to delay processing on the current thread for a period of time.
    /// </summary>
    public interface ITimeDelay
    {
        /// <summary>
        /// Suspends the current task for the specified time.
        /// </summary>
        void Sleep(int milliseconds);

        /// <summary>
        /// Suspends the current task for the specified time.
        /// </summary>
        void Sleep(TimeSpan timeout);

        /// <summary>
        /// Returns a task that completes after a specified time interval.
        /// </summary>
        /// <param name="milliseconds">
        /// The number of milliseconds to wait before completing the returned task,
        /// or -1 to wait indefinitely.
        /// </param>
        /// <returns>A task that represents the time delay.</returns>
        Task Delay(int milliseconds);

        /// <summary>
        /// Returns a task that completes after a specified time interval.
        /// </summary>
        /// <param name="timeout">
        /// The time interval to wait before completing the returned task,
        /// or TimeSpan.FromMilliseconds(-1) to wait indefinitely.
        /// </param>
        /// <returns>A task that represents the time delay.</returns>
        Task Delay(TimeSpan timeout);

        /// <summary>
        /// Returns a task that completes after a specified time interval.
        /// </summary>
        /// <param name="milliseconds">
        /// The number of milliseconds to wait before completing the returned task,
        /// or -1 to wait indefinitely.
        /// </param>
        /// <param name="cancellationToken">
        /// A <see cref="T:System.Threading.CancellationToken" /> that may be used to cancel the task before the time
        /// delay has expired.
        /// </param>
        /// <returns>A task that represents the time delay.</returns>
        Task Delay(int milliseconds, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a task that completes after a specified time interval.
        /// </summary>
        /// <param name="timeout">
        /// The time interval to wait before completing the returned task, or
        /// TimeSpan.FromMilliseconds(-1) to wait indefinitely.
        /// </param>
        /// <param name="cancellationToken">
        /// A <see cref="T:System.Threading.CancellationToken" /> that may be used to cancel the task before the time
        /// delay has expired.
        /// </param>
        /// <returns>A task that represents the time delay.</returns>
        Task Delay(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
