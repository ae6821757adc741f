using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
	/// <summary>
	/// Provides a mutable, faked time stamp for testing purposes.
	/// </summary>
	public sealed class FakeTime : ITime
	{
		public event Action TimeChanged;

		public FakeTime()
			: this(new DateTime(0, DateTimeKind.Utc))
		{
		}

		public readonly List<TimeSpan> Occurrences = new List<TimeSpan>();

		/// <summary>
		/// Initializes a new <see cref="FakeTime"/> instance.
		/// </summary>
		/// <param name="initial">Initial time.</param>
		public FakeTime(DateTime initial)
		{
			UtcNow = initial.ToUniversalTime();
		}

		/// <summary>
		/// Resets the time to a specific time.
		/// </summary>
		/// <param name="initial">Timestamp to reset to.</param>
		public void Reset(DateTime initial) => UtcNow = initial.ToUniversalTime();

		/// <summary>
		/// Advances the time by a specific increment.
		/// </summary>
		/// <param name="increment">Time increment.</param>
		public void Advance(TimeSpan increment) => Spin(increment, 1);

		/// <summary>
		/// Advances the time by a given count of increments.
		/// </summary>
		/// <param name="increment">Time increment.</param>
		/// <param name="count">Number of increments by which to advance the time.</param>
		public void Advance(TimeSpan increment, int count) => Spin(increment, count);

		/// <summary>
		/// Advances the time by a number of time increments.
		/// </summary>
		/// <param name="by">Time increment.</param>
		/// <param name="count">Number of increments by which to advance the time.</param>
		public void Spin(TimeSpan by, int count)
		{
			if (by < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(by));

			while (--count >= 0)
			{
				AdvanceBy(by);
			}
		}

		/// <summary>
		/// Advances the time by a number of time increments spanning a given duration.
		/// </summary>
		/// <param name="by">Time increment.</param>
		/// <param name="for">Total time by which to advance.</param>
		public void Spin(TimeSpan by, TimeSpan @for)
		{
			if (by < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(by));

			if (@for < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(@for));

			while (@for > TimeSpan.Zero)
			{
				AdvanceBy(by);
				@for -= by;
			}
		}

		/// <summary>
		/// Advances the time by a number of time increments until a given time is reached.
		/// </summary>
		/// <param name="by">Time increment.</param>
		/// <param name="until">Timestamp until which the time should be advanced.</param>
		public void Spin(TimeSpan by, DateTime until)
		{
			if (by < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(by));

			var untilUtc = until.ToUniversalTime();
			while (UtcNow < untilUtc)
			{
				AdvanceBy(by);
			}
		}

		private void AdvanceBy(TimeSpan increment)
		{
			UtcNow += increment;
			Occurrences.Add(increment);

			TimeChanged?.Invoke();
		}

		/// <summary>
		/// Gets the faked time.
		/// </summary>
		public DateTime Now => UtcNow.ToLocalTime();

		/// <summary>
		/// Gets the faked time in UTC.
		/// </summary>
		public DateTime UtcNow { get; private set; }

		public ITimer CreateTimer(Action callback)
		{
			return CreateTimer(callback, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		public ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period)
		{
			return new ManualTimer(this, callback, dueTime, period);
		}

		public ITimer CreateTimer<TState>(Action<TState> callback, TState state)
		{
			return CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		public ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
		{
			return new ManualTimer(this, () => callback(state), dueTime, period);
		}

		public void Sleep(int milliseconds) => Delay(milliseconds, default(CancellationToken));

		public void Sleep(TimeSpan timeout) => Delay(timeout, default(CancellationToken));

		public Task Delay(int milliseconds) => Delay(milliseconds, default(CancellationToken));

		public Task Delay(TimeSpan timeout) => Delay(timeout, default(CancellationToken));

		public Task Delay(int milliseconds, CancellationToken cancellationToken) => Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken);

		public Task Delay(TimeSpan timeout, CancellationToken cancellationToken)
		{
			if (timeout == Timeout.InfiniteTimeSpan)
				throw new NotImplementedException("Infinite timeouts are not supported yet.");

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
					_next = _owner.UtcNow + dueTime;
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

				var now = _owner.UtcNow;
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

				var delta = (now - _next).Ticks / _period;
				_next = _next.AddTicks(_period * (delta + 1));
			}

			public void Dispose()
			{
				// Prevent "dead" timers from being invoked when the unit test moves forwards.
				_disabled = true;
				_owner.TimeChanged -= CheckTimeHasCome;
			}
		}
	}
}
