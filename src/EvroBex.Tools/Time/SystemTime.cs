/*
 * Binds ITime to the real clock: time reads come straight from DateTime, delays map to
 * Thread.Sleep and Task.Delay, and timers are System.Threading.Timer instances wrapped in
 * SystemTimer so callers only see ITimer. Every interface member is implemented explicitly, so
 * they are reachable only through ITime or its base interfaces, not through a SystemTime variable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Basic time implementation, which simply calls <see cref="DateTime.Now"/> and <see cref="DateTime.UtcNow"/>.
    /// </summary>
    public sealed class SystemTime : ITime
    {
        DateTime ITimeSource.Now => DateTime.Now;

        DateTime ITimeSource.UtcNow => DateTime.UtcNow;

        /// <summary>
        /// Both due time and period are infinite, so the timer stays idle until Change is called on
        /// it.
        /// </summary>
        ITimer ITimerFactory.CreateTimer(Action callback)
        {
            return Create(callback, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        ITimer ITimerFactory.CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period)
        {
            return Create(callback, dueTime, period);
        }

        ITimer ITimerFactory.CreateTimer<TState>(Action<TState> callback, TState state)
        {
            return Create(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        ITimer ITimerFactory.CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
        {
            return Create(callback, state, dueTime, period);
        }

        private SystemTimer Create(Action callback, TimeSpan dueTime, TimeSpan period)
        {
            // The lambda drops the timer's object state argument so a parameterless callback fits
            // the TimerCallback signature.
            var timer = new Timer(_ => callback(), null, dueTime, period);
            return new SystemTimer(timer);
        }

        private SystemTimer Create<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
        {
            // The state travels through the timer as object and is cast back to TState on each
            // tick.
            var timer = new Timer(s => callback((TState)s!), state, dueTime, period);
            return new SystemTimer(timer);
        }

        void ITimeDelay.Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        void ITimeDelay.Sleep(TimeSpan timeout)
        {
            Thread.Sleep(timeout);
        }

        Task ITimeDelay.Delay(int milliseconds)
        {
            return Task.Delay(milliseconds);
        }

        Task ITimeDelay.Delay(TimeSpan timeout)
        {
            return Task.Delay(timeout);
        }

        Task ITimeDelay.Delay(int milliseconds, CancellationToken cancellationToken)
        {
            return Task.Delay(milliseconds, cancellationToken);
        }

        Task ITimeDelay.Delay(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return Task.Delay(timeout, cancellationToken);
        }

        private sealed class SystemTimer : ITimer
        {
            private readonly Timer _timer;

            /// <summary>
            /// [NotNull] tells the analyzer that timer is non-null after construction, which the
            /// null check enforces by throwing.
            /// </summary>
            public SystemTimer([NotNull] Timer? timer)
            {
                _timer = timer ?? throw new ArgumentNullException(nameof(timer));
            }

            public void Change(TimeSpan dueTime, TimeSpan period)
            {
                _timer.Change(dueTime, period);
            }

            public void Stop()
            {
                // Infinite due time and period park the timer without disposing it, so Change can
                // restart it later.
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }
}
