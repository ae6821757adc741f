/*
 * Small task helpers: wrapping a value in a completed task, and cancelling a
 * CancellationTokenSource without letting exceptions escape.
 */
using ZenveVia.Common.Tools.Logging;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
	public static class TaskExtensions
	{
		public static Task<T> AsTask<T>(this T value)
		{
			return Task.FromResult(value);
		}

		/// <summary>
		/// Allows cancelling task without exceptions OperationCanceledException or ObjectDisposedException.
		/// If exception occurs, handle and just write to log.
		/// </summary>
		public static void CancelSafe(this CancellationTokenSource cts, string scope = "")
		{
			// Every exception from Cancel is caught and logged while the scope pushed from scope
			// is active, so the caller never sees it.
			using (LogScope.Push(scope))
			{
				try
				{
					cts.Cancel();
				}
				catch (ObjectDisposedException)
				{
					Log.Warning($"Cancel(): {nameof(ObjectDisposedException)}");
				}
				catch (AggregateException ex)
				{
					foreach (var inner in ex.InnerExceptions)
					{
						if (inner is OperationCanceledException)
						{
							Log.Warning($"Cancel(): {nameof(OperationCanceledException)} (aggregate)");
						}
						else
						{
							Log.Error(inner, "Cancel(): unhandled exception (aggregate)");
						}
					}
				}
				catch (OperationCanceledException)
				{
					Log.Warning($"Cancel(): {nameof(OperationCanceledException)}");
				}
				catch (Exception e)
				{
					Log.Error(e, "Cancel(): unhandled exception");
				}
			}
		}
	}
}
