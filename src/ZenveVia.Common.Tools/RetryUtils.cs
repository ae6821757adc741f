/*
 * Retry and polling helpers that repeat an operation until it succeeds, returns true, or runs out
 * of attempts. Exception-based overloads catch the chosen exception type on every attempt but the
 * last, which runs outside the try so its exception reaches the caller; result- and bool-based
 * overloads test IsSuccess or the returned value and hand back whatever the last attempt returned.
 * Where an ITime is passed, waits go through it, so a FakeTime advances its clock instead of
 * blocking.
 */
using EvroBex.Tools.Time;
using CSharpFunctionalExtensions;
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
	public static class RetryUtils
	{
		internal static Func<TimeSpan, Task> Delay { get; set; } = Task.Delay;

		public static async Task<TResult> RetryAsync<TResult>(Func<Task<TResult>> func, int times, TimeSpan? delay = null, string name = null)
		{
			return await RetryAsync<TResult, Exception>(func, times, delay, name);
		}

		/// <summary>
		/// With times = 3 the loop runs while times is 3 and 2, so two failures are logged and
		/// followed by the optional fixed delay, then the third call is made unguarded; times = 1
		/// makes a single call. Exceptions not of type TException end the retry at once.
		/// </summary>
		public static async Task<TResult> RetryAsync<TResult, TException>(Func<Task<TResult>> func, int times, TimeSpan? delay = null, string name = null) where TException : Exception
		{
			if (times < 1)
				throw new ArgumentOutOfRangeException(nameof(times), times, $"{nameof(times)} mast be >= 1");

			while (times > 1)
			{
				try
				{
					return await func.Invoke();
				}
				catch (TException ex)
				{
					Log.Debug(ex, $"First {times - 1} trying to {name} failed with exception.");
					if (delay != null)
						await Task.Delay(delay.Value);

					times--;
				}
			}

			// last try with throwing of exceptions
			return await func.Invoke();
		}

		/// <summary>
		/// The lambda turns a failed Result into an exception so the exponential retry repeats it,
		/// counting down its own captured times: with times = 3 the first two failures throw and
		/// are retried, and on the third call times reaches 0, so the failed Result is returned
		/// instead of thrown.
		/// </summary>
		public static async Task<Result<TResult>> RetryExpResultAsync<TResult>(Func<Task<Result<TResult>>> func,
			int times, TimeSpan initialDelay, string name)
		{
			return await RetryExpAsync(async () =>
			{
				times--;
				var res = await func.Invoke();
				if (res.IsFailure && times > 0)
					throw new Exception(res.Error);
				return res;
			}, times, initialDelay, name);
		}

		public static async Task<TResult> RetryExpAsync<TResult>(Func<Task<TResult>> func, int times, TimeSpan initialDelay, string name)
		{
			return await RetryExpAsync<TResult, Exception>(func, times, initialDelay, name);
		}

		/// <summary>
		/// Doubles the wait after each caught failure: with times = 4 and initialDelay = 1 s the
		/// waits are 1 s, 2 s and 4 s before the fourth, unguarded attempt.
		/// </summary>
		public static async Task<TResult> RetryExpAsync<TResult, TException>(Func<Task<TResult>> func, int times, TimeSpan initialDelay, string name) where TException : Exception
		{
			if (times < 1)
				throw new ArgumentOutOfRangeException(nameof(times), times, $"{nameof(times)} must be >= 1");

			while (times > 1)
			{
				try
				{
					return await func.Invoke();
				}
				catch (TException ex)
				{
					Log.Debug(ex, $"First {times - 1} trying to {name} failed with exception.");

					await Task.Delay(initialDelay);

					initialDelay += initialDelay;
					times--;
				}
			}

			// last try with throwing of exceptions
			return await func.Invoke();
		}

		/// <summary>
		/// Returns at once and runs action on the thread pool after delay; an exception from action
		/// is logged with the caller's member name and never reaches the caller.
		/// </summary>
		public static void Defer(Action action, TimeSpan delay, [CallerMemberName] string name = "")
		{
#pragma warning disable 4014
			Task.Run(async () =>
			{
				await Task.Delay(delay);
				try
				{
					action.Invoke();
				}
				catch (Exception e)
				{
					Log.Error(e, "Deferred execution of {name} has caught an exception.", name);
				}
			});
#pragma warning restore 4014
		}

		/// <summary>
		/// Polls condition every pollingMs on the given clock until it holds or time.UtcNow reaches
		/// utcExpiration, then checks once more, so a condition that turns true right at expiry
		/// still counts. With a FakeTime and positive pollingMs each Delay advances the fake clock,
		/// so the loop ends without real waiting.
		/// </summary>
		public static async Task<bool> DelayUntil(Func<bool> condition, DateTime utcExpiration, ITime time, int pollingMs = 100)
		{
			while (time.UtcNow < utcExpiration)
			{
				if (condition())
				{
					return true;
				}
				await time.Delay(pollingMs).ConfigureAwait(false);
			}

			return condition();
		}

		public static async Task<bool> DelayUntil(Func<Task<bool>> condition, DateTime utcExpiration, ITime time, int pollingMs = 100)
		{
			while (time.UtcNow < utcExpiration)
			{
				if (await condition())
				{
					return true;
				}
				await time.Delay(pollingMs).ConfigureAwait(false);
			}

			return await condition();
		}

		/// <summary>
		/// Makes up to times calls in total: times - 1 guarded attempts return the first success,
		/// waiting delay between failures when it is positive, and the final call's result is
		/// returned whether it succeeded or not. With times of 1 or less action runs once.
		/// </summary>
		public static async Task<T> RetryResultAsync<T>(Func<T> action, int times, TimeSpan delay, ITime time, [CallerMemberName] string name = "") where T : IResult
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action();
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action();
		}

		/// <summary>
		/// Here the wait observes cancellationToken: under SystemTime a cancelled token makes the
		/// delay throw, while FakeTime's Delay ignores the token.
		/// </summary>
		public static async Task<T> RetryResultAsync<T>(Func<T> action, int times, TimeSpan delay, ITime time, CancellationToken cancellationToken, [CallerMemberName] string name = "") where T : IResult
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action();
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay, cancellationToken);
				}

				retries--;
			}

			return action();
		}

		public static async Task<TResult> RetryResultAsync<T1, TResult>(Func<T1, TResult> action, int times, TimeSpan delay, ITime time, T1 arg1, [CallerMemberName] string name = "") where TResult : IResult
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action(arg1);
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action(arg1);
		}

		/// <summary>
		/// Synchronous variant that waits with time.Sleep, which blocks the calling thread under
		/// SystemTime.
		/// </summary>
		public static TResult RetryResult<T1, T2, TResult>(Func<T1, T2, TResult> action, int times, TimeSpan delay, ITime time, T1 arg1, T2 arg2, [CallerMemberName] string name = "") where TResult : IResult
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action(arg1, arg2);
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					time.Sleep(delay);
				}

				retries--;
			}

			return action(arg1, arg2);
		}

		public static async Task<TResult> RetryResultAsync<T1, T2, TResult>(Func<T1, T2, TResult> action, int times, TimeSpan delay, ITime time, T1 arg1, T2 arg2, [CallerMemberName] string name = "") where TResult : IResult
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action(arg1, arg2);
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action(arg1, arg2);
		}

		/// <summary>
		/// An attempt counts only when it succeeds and its value is true; a successful false or a
		/// failure both lead to another try, and the last attempt's Result is returned as is.
		/// </summary>
		public static async Task<Result<bool>> RetryResultAsyncWhileFalse<T1>(Func<T1, Result<bool>> action, int times, TimeSpan delay, ITime time, T1 arg1)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = action(arg1);
				if (result.IsSuccess && result.Value)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action(arg1);
		}

		/// <summary>
		/// Returns true as soon as action does, otherwise the result of the final call.
		/// </summary>
		public static async Task<bool> RetryWhileFalse(Func<bool> action, int times, TimeSpan delay, ITime time, CancellationToken cancellationToken)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				if (action())
				{
					return true;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay, cancellationToken);
				}

				retries--;
			}

			return action();
		}

		public static async Task<bool> RetryAsync(Func<bool> action, int times, TimeSpan delay, ITime time)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				if (action())
				{
					return true;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action();
		}

		public static async Task<bool> RetryAsync(Func<bool> action, int times, TimeSpan delay, ITime time, CancellationToken cancellationToken)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				if (action())
				{
					return true;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay, cancellationToken);
				}

				retries--;
			}

			return action();
		}

		public static async Task<bool> RetryAsync<T1>(Func<T1, bool> action, int times, TimeSpan delay, ITime time, T1 arg1)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				if (action(arg1))
				{
					return true;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action(arg1);
		}

		public static async Task<bool> RetryAsync<T1, T2>(Func<T1, T2, bool> action, int times, TimeSpan delay, ITime time, T1 arg1, T2 arg2)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				if (action(arg1, arg2))
				{
					return true;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay);
				}

				retries--;
			}

			return action(arg1, arg2);
		}

		/// <summary>
		/// Only the waits observe cancellationToken; an attempt already running is not given the
		/// token.
		/// </summary>
		public static async Task<Result> RetryAsync(Func<Task<Result>> action, int times, TimeSpan delay, ITime time, CancellationToken cancellationToken)
		{
			var retries = times - 1;
			while (retries > 0)
			{
				var result = await action();
				if (result.IsSuccess)
				{
					return result;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay, cancellationToken);
				}

				retries--;
			}

			return await action();
		}

		/// <summary>
		/// Has no attempt limit: it repeats until a success, ending otherwise only by cancellation
		/// or an exception from action or the delay.
		/// </summary>
		public static async Task RetryAsyncUntilSuccess<TResult>(Func<Task<TResult>> action, TimeSpan delay, ITime time, CancellationToken cancellationToken) where TResult : CSharpFunctionalExtensions.IResult
		{
			while (true)
			{
				var result = await action();
				if (result.IsSuccess)
				{
					return;
				}

				if (delay > TimeSpan.Zero)
				{
					await time.Delay(delay, cancellationToken);
				}

				// Checked after each failed attempt, so a cancelled token stops the loop even when
				// delay is zero or the clock's Delay ignores the token.
				cancellationToken.ThrowIfCancellationRequested();
			}
		}
	}
}
