/*
 * Runs many periodic callbacks from one polling System.Threading.Timer: on every poll, each
 * callback's next due time is compared with DateTime.UtcNow, instead of giving each callback its
 * own timer. The constructor aligns each callback's first due time to a grid of its period counted
 * from Base. On each poll, only the due callbacks with the highest priority are invoked.
 * SleepAwareTimerBuilder collects the callbacks and hands its list to the constructor.
 */
using System.Diagnostics;

namespace Brinefen.Agent.Features.SyncEngine;

public delegate void StatelessTimerCallback();

public class SleepAwareTimer : IDisposable
{
    private readonly Callback[] _callbacks;
    private readonly Timer _pollingTimer;

    public static SleepAwareTimerBuilder New()
    {
        return new SleepAwareTimerBuilder();
    }

    public DateTime Base { get; }

    public SleepAwareTimer(List<Callback> callbacks, TimeSpan pollingPeriod, DateTime? startAt)
    {
        // A period equal to the polling period is accepted; only a shorter one throws.
        if (callbacks.Any(predicate: c => c.TimerPeriod < pollingPeriod))
        {
            throw new ArgumentException("All timer periods must be greater than the polling period.");
        }

        _callbacks = callbacks.ToArray();

        DateTime now = DateTime.UtcNow;

        // A missing or future start time starts a fresh grid at now, while a past one resumes the
        // old grid, so Base is never later than now.
        var isStarting = startAt == null || startAt.Value >= now;
        Base = isStarting ? now : startAt!.Value;

        foreach (Callback callback in _callbacks)
        {
            // When starting fresh, Base equals now, so every callback is due at once. When
            // resuming with a base 25 minutes ago and a 10-minute period, the next tick is 5
            // minutes from now.
            callback.NextTick = GetNextOccurrence(Base, callback.TimerPeriod, now);
        }

        TimeSpan dueSpan = TimeSpan.Zero;
        if (_callbacks.Length > 0)
        {
            // The first poll waits for the earliest due callback, and with no callbacks it fires
            // at once.
            dueSpan = _callbacks.Select(selector: t => t.NextTick).Min() - now;

            if (dueSpan < TimeSpan.Zero)
            {
                dueSpan = TimeSpan.Zero;
            }
        }

        Serilog.Log.Information(
            messageTemplate: "{doing} SleepAwareTimer in {dueSpan} based at {baseTime}",
            propertyValue0: isStarting ? "Starting" : "Resuming",
            dueSpan,
            Base
        );

        _pollingTimer = new Timer(CallbackHandler, state: null, dueSpan, pollingPeriod);
    }

    public void Dispose()
    {
        _pollingTimer.Dispose();
        GC.SuppressFinalize(this);
    }

    private void CallbackHandler(object? state)
    {
        // Skips this poll while an earlier one is still running, so callbacks of one timer never
        // overlap.
        if (!Monitor.TryEnter(_callbacks))
        {
            return;
        }

        try
        {
            FireDueCallbacks();
        }
        finally
        {
            Monitor.Exit(_callbacks);
        }
    }

    private void FireDueCallbacks()
    {
        DateTime now = DateTime.UtcNow;
        var fireCallbacks = new List<Callback>();
        var fireCallbackPriority = int.MinValue;
        foreach (Callback callback in _callbacks.Where(predicate: c => now >= c.NextTick))
        {
            // The next tick is counted from the poll time rather than the grid, so a late poll
            // shifts later ticks. Due callbacks that lose on priority are still rescheduled, which
            // skips them until their next period.
            callback.NextTick = now + callback.TimerPeriod;

            if (callback.Priority > fireCallbackPriority)
            {
                fireCallbacks.Clear();
                fireCallbacks.Add(callback);

                fireCallbackPriority = callback.Priority;
            }
            else if (callback.Priority == fireCallbackPriority)
            {
                fireCallbacks.Add(callback);
            }
        }

        foreach (Callback firingCallback in fireCallbacks)
        {
            // Each callback's exception is logged and does not stop the others from running.
            try
            {
                firingCallback.TimerCallback(firingCallback.State);
            }
            catch (Exception captured)
            {
                Serilog.Log.Error(captured, messageTemplate: "Error raising SleepAwareTimer callback.");
            }
        }
    }

    internal static DateTime GetNextOccurrence(DateTime @base, TimeSpan period, DateTime now)
    {
        return new DateTime(ticks: GetNextOccurrence(@base.Ticks, period.Ticks, now.Ticks));
    }

    /// <summary>
    /// Returns the first base + k*period at or after now, given base &lt;= now. For base 0, period
    /// 10 and now 23: 23+9=32, 32-2=30. For now 20: 29-9=20. Overflow throws because of checked.
    /// </summary>
    internal static long GetNextOccurrence(long @base, long period, long now)
    {
        long sinceLastTick = checked(now - @base + period - 1);
        return checked(@base + (sinceLastTick - sinceLastTick % period));
    }

    [DebuggerDisplay(value: "{Priority} {TimerPeriod} {NextTick}")]
    public class Callback
    {
        public Callback(int priority, TimeSpan timerPeriod, object? state, TimerCallback timerCallback)
        {
            Priority = priority;
            TimerPeriod = timerPeriod;
            TimerCallback = timerCallback;
            State = state;
        }

        public int Priority { get; }

        public TimeSpan TimerPeriod { get; }

        public TimerCallback TimerCallback { get; }

        public object? State { get; }

        public DateTime NextTick { get; set; }
    }
}

public class SleepAwareTimerBuilder
{
    private readonly List<SleepAwareTimer.Callback> _callbacks;

    internal SleepAwareTimerBuilder()
    {
        _callbacks = [];
    }

    public SleepAwareTimerBuilder Add(int priority, TimeSpan timerPeriod, StatelessTimerCallback callback)
    {
        // Wraps the stateless delegate so that it ignores the state argument.
        _callbacks.Add(
            new SleepAwareTimer.Callback(
                priority,
                timerPeriod,
                state: null,
                timerCallback: _ => { callback(); }
            )
        );

        return this;
    }

    public SleepAwareTimer Create(TimeSpan pollingPeriod, DateTime? startAt = null)
    {
        // The constructor copies this list to an array, but the Callback objects, including their
        // mutable NextTick, are shared by every timer built from this builder.
        return new SleepAwareTimer(_callbacks, pollingPeriod, startAt);
    }
}
