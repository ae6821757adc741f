using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// A manually controlled time provider.
    /// </summary>
    public sealed class FakeTime : ITime
    {
        /// <summary>
        /// Creates a new fake time provider, initialized to <see cref="DateTime.MinValue"/>.
        /// </summary>
        public FakeTime()
        {
        }

        /// <summary>
        /// Creates a new fake time provider, initialized to a specific value.
        /// </summary>
        public FakeTime(DateTime initial)
        {
            UtcNow = initial.ToUniversalTime();
        }

        /// <summary>
        /// Resets <see cref="UtcNow"/> (and <see cref="Now"/>) to a specific value.
        /// </summary>
        /// <param name="initial">The value to set <see cref="UtcNow"/> to.</param>
        public void Reset(DateTime initial)
        {
            UtcNow = initial.ToUniversalTime();
        }

        /// <summary>
        /// Advances the time by an amount.
        /// </summary>
        /// <param name="increment">The amount to advance time by.</param>
        public void Advance(TimeSpan increment)
        {
            Spin(increment, count: 1);
        }

        /// <summary>
        /// Advances the time by an amount,
        /// first firing anything that would normally execute between <see cref="UtcNow"/>
        /// and <see cref="UtcNow"/> + <paramref name="increment"/>.
        /// </summary>
        /// <param name="increment">The amount to advance time by.</param>
        /// <param name="count">The number of times to advance time by <paramref name="increment"/>.</param>
        public void Advance(TimeSpan increment, int count)
        {
            Spin(increment, count);
        }

        /// <summary>
        /// Advances the time by an amount, <paramref name="count"/> times.
        /// First fire any timers, events and tasks at the desired interval.
        /// </summary>
        public void Spin(TimeSpan by, int count)
        {
            if (by < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(by));
            }

            for (var i = 0; i < count; i++)
            {
                AdvanceBy(by);
            }
        }

        /// <summary>
        /// Advances the time by an amount until <paramref name="for"/> has been met,
        /// first fire any timers, events and tasks at the desired interval.
        /// </summary>
        public void Spin(TimeSpan by, TimeSpan @for)
        {
            if (by < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(by));
            }

            if (@for < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(@for));
            }

            while (@for > TimeSpan.Zero)
            {
                AdvanceBy(by);
                @for -= by;
            }
        }

        /// <summary>
        /// Advances the time by an amount until <paramref name="until"/> has been met,
        /// first fire any timers, events and tasks at the desired interval.
        /// </summary>
        public void Spin(TimeSpan by, DateTime until)
        {
            if (by < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(by));
            }

            var end = until.ToUniversalTime();
            while (UtcNow < end)
            {
                AdvanceBy(by);
            }
        }

        private void AdvanceBy(TimeSpan increment)
        {
            UtcNow += increment;
            TimeChanged?.Invoke();
        }

        private event Action? TimeChanged;

        /// <inheritdoc />
        public DateTime Now => UtcNow.ToLocalTime();

        /// <inheritdoc />
        public DateTime UtcNow { get; private set; }

        /// <inheritdoc />
        public ITimer CreateTimer(Action callback)
        {
            return CreateTimer(callback, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <inheritdoc />
        public ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period)
        {
            return new ManualTimer(this, callback, dueTime, period);
        }

        /// <inheritdoc />
        public ITimer CreateTimer<TState>(Action<TState> callback, TState state)
        {
            return CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <inheritdoc />
        public ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
        {
            return new ManualTimer(this, () => callback(state), dueTime, period);
        }

        /// <inheritdoc />
        public void Sleep(int milliseconds)
        {
            Delay(milliseconds, default(CancellationToken));
        }

        /// <inheritdoc />
        public void Sleep(TimeSpan timeout)
        {
            Delay(timeout, default(CancellationToken));
        }

        /// <inheritdoc />
        public Task Delay(int milliseconds)
        {
            return Delay(milliseconds, default);
        }

        /// <inheritdoc />
        public Task Delay(TimeSpan timeout)
        {
            return Delay(timeout, default);
        }

        /// <inheritdoc />
        public Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            return Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken);
        }

        /// <inheritdoc />
        public Task Delay(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                throw new NotImplementedException("Infinite timeouts are not supported yet.");
            }

            if (timeout > TimeSpan.Zero)
            {
                AdvanceBy(timeout);
            }

            return Task.CompletedTask;
        }

        private sealed class ManualTimer : ITimer
        {
            private readonly FakeTime _owner;
            private readonly Action _callback;
            private DateTime _next;
            private long _period;
            private bool _disabled;

            public ManualTimer(FakeTime owner, Action callback, TimeSpan dueTime, TimeSpan period)
            {
                _owner = owner;
                _callback = callback;
                Change(dueTime, period);
                _owner.TimeChanged += CheckTimeHasCome;
            }

            public void Change(TimeSpan dueTime, TimeSpan period)
            {
                if (dueTime == Timeout.InfiniteTimeSpan)
                {
                    _disabled = true;
                }
                else
                {
                    _next = _owner.Now + dueTime;
                    _period = period.Ticks;
                    _disabled = false;
                }

                CheckTimeHasCome();
            }

            public void Stop()
            {
                _disabled = true;
            }

            private void CheckTimeHasCome()
            {
                if (_disabled)
                {
                    return;
                }

                var now = _owner.Now;
                if (now < _next)
                {
                    return;
                }

                _disabled = _period <= 0;
                _callback();
                if (_period <= 0)
                {
                    return;
                }

                var times = (now - _next).Ticks / _period;
                _next = _next.AddTicks(_period * (times + 1));
            }

            public void Dispose()
            {
                _disabled = true;
                _owner.TimeChanged -= CheckTimeHasCome;
            }
        }
    }
}
