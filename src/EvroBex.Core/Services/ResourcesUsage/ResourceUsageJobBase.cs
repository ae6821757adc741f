/*
 * Polls a usage value supplied by a subclass on a timer and runs a subclass action when the
 * average over a configured period reaches a percent threshold. Init installs new alert settings
 * and restarts the timer only when the percent or period differ from the current ones. Each tick
 * stores a sample in a queue that Stop also uses, guarded by a lock; once the queue holds a full
 * window its average is compared with the threshold, and a trigger empties it so the next alert
 * needs a fresh window.
 */
using System.Diagnostics;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services.ResourcesUsage;

public abstract class ResourceUsageJobBase(ILogger logger)
{
    /// <summary>
    /// Caps the sampling interval, so longer periods are split into several samples.
    /// </summary>
    private const int MaxTimeSpanForCheckInSeconds = 30;

    private readonly Queue<int> queue = new();

    private readonly ILogger logger = logger;

    private AlertOnUsage properties;

    private Timer timer;

    private int countOfIterationsToMonitor;

    protected abstract string Name { get; }

    public void Init(AlertOnUsage newProperties)
    {
        logger.Information("Init for resource usage job [{Name}] was called", Name);

        // The comparison is null-safe and two nulls count as equal, so calling Init(null) on an
        // idle job does nothing.
        if (properties?.Percent == newProperties?.Percent && properties?.PeriodInSec == newProperties?.PeriodInSec)
        {
            logger.Information("No need to change existing timer for resource usage job [{Name}]", Name);

            return;
        }

        Stop();

        properties = newProperties;

        Start();
    }

    protected abstract void ActionOnTriggered(ResourceUsageWatcherTrigger trigger);

    protected abstract int GetResult();

    private void Check()
    {
        int result;
        try
        {
            result = GetResult();
        }
        catch (Exception e)
        {
            logger.Warning(e, "Error occured when try to get next value for resource usage job [{Name}]", Name);

            return;
        }

        int averageValue;
        lock (queue)
        {
            queue.Enqueue(result);
            // No average is computed until a full window exists; with countOfIterationsToMonitor
            // of 3, the first two ticks only store samples.
            if (queue.Count < countOfIterationsToMonitor)
            {
                return;
            }

            // Trims to the newest samples, so the queue holds exactly one window.
            while (queue.Count > countOfIterationsToMonitor)
            {
                queue.Dequeue();
            }

            // Integer average: samples 70, 85 and 90 give 245 / 3 = 81, which triggers at a
            // Percent of 80.
            averageValue = queue.Count == 0 ? 0 : queue.Sum() / queue.Count;
            if (properties == null || averageValue < properties.Percent)
            {
                return;
            }

            // Clearing after a trigger keeps the same window from firing again on the next tick.
            queue.Clear();
        }

        // The subclass action runs outside the lock, and its exceptions are logged so the timer
        // keeps running.
        try
        {
            ActionOnTriggered(
                new ResourceUsageWatcherTrigger
                {
                    Properties = properties,
                    LastValue = result,
                    AverageValue = averageValue
                }
                );
        }
        catch (Exception e)
        {
            logger.Warning(e, "Error occured when try to report about excessive resource usage in [{Name}]", Name);
        }
    }

    private void Start()
    {
        // A zero or negative period or percent disables monitoring; Stop has already removed any
        // earlier timer.
        if (properties == null || properties.PeriodInSec <= 0 || properties.Percent <= 0)
        {
            logger.Information("No need in timer for resource usage job [{Name}]", Name);

            return;
        }

        // Period 90 gives a 30 s interval and 3 samples; period 20 gives one 20 s sample; period
        // 100 gives 30 s and 3 samples, because integer division drops the remainder.
        var intervalSec = Math.Min(properties.PeriodInSec, MaxTimeSpanForCheckInSeconds);
        countOfIterationsToMonitor = properties.PeriodInSec / intervalSec;

        // A due time of zero takes the first sample at once, then one every intervalSec seconds.
        timer = new Timer(
            _ => Check(),
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(intervalSec));

        logger.Information("Timer for resource usage job [{Name}] was started", Name);
    }

    private void Stop()
    {
        lock (queue)
        {
            // Clearing here keeps samples taken under old settings out of the new window.
            queue.Clear();
        }

        if (timer != null)
        {
            timer.Dispose();
            logger.Information("Timer for resource usage job [{Name}] was stopped", Name);
        }

        timer = null;
    }
}
