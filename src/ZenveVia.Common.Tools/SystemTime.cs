/*
 * Production ITime that maps its members onto DateTime, Thread.Sleep, Task.Delay and
 * System.Threading.Timer. Members are explicit interface implementations, so they are reachable
 * only through the interfaces, not through a SystemTime variable. Each Timer is wrapped in a
 * SystemTimer so Change, Stop and Dispose act on it through ITimer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
	/// <summary>
	/// Provides default implementations of time functionality. This class cannot be inherited.
	/// </summary>
	public sealed class SystemTime : ITime
	{
		#region Implementation of ITimeSource

		DateTime ITimeSource.Now => DateTime.Now;

		DateTime ITimeSource.UtcNow => DateTime.UtcNow;

		#endregion

		#region Implementation of ITimerFactory

		/// <summary>
		/// With infinite due time and period the timer is created but does not fire until Change is
		/// called on it.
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
			return Create<TState>(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		ITimer ITimerFactory.CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
		{
			return Create<TState>(callback, state, dueTime, period);
		}

		private SystemTimer Create(Action callback, TimeSpan dueTime, TimeSpan period)
		{
			return new SystemTimer(new Timer(_ => callback(), null, dueTime, period));
		}

		/// <summary>
		/// The state travels as the Timer's object state and is cast back to TState inside the
		/// callback.
		/// </summary>
		private SystemTimer Create<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
		{
			return new SystemTimer(new Timer(s => callback((TState)s), state, dueTime, period));
		}

		private sealed class SystemTimer : ITimer
		{
			private readonly Timer _timer;

			public SystemTimer(Timer timer)
			{
				_timer = timer ?? throw new ArgumentNullException(nameof(timer));
			}

			public void Change(TimeSpan dueTime, TimeSpan period)
			{
				_timer.Change(dueTime, period);
			}

			/// <summary>
			/// Stopping leaves the timer usable again through Change; only Dispose releases it.
			/// </summary>
			public void Stop()
			{
				_timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
			}

			public void Dispose()
			{
				_timer.Dispose();
			}
		}
		#endregion

		#region Implementation of ITimeDelay

		void ITimeDelay.Sleep(int milliseconds) => Thread.Sleep(milliseconds);

		void ITimeDelay.Sleep(TimeSpan timeout) => Thread.Sleep(timeout);

		Task ITimeDelay.Delay(int milliseconds) => Task.Delay(milliseconds);

		Task ITimeDelay.Delay(TimeSpan timeout) => Task.Delay(timeout);

		Task ITimeDelay.Delay(int milliseconds, CancellationToken cancellationToken) => Task.Delay(milliseconds, cancellationToken);

		Task ITimeDelay.Delay(TimeSpan timeout, CancellationToken cancellationToken) => Task.Delay(timeout, cancellationToken);
		#endregion
	}
}
