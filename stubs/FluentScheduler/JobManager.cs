using System;
using System.Collections.Generic;
using System.Threading;
using Serilog;

namespace FluentScheduler;

/// <summary>
///     The part of the FluentScheduler package that the agent calls (the package is not available here):
///     a named job run now and then at a fixed interval, on a timer.
/// </summary>
public static class JobManager
{
    private static readonly List<Timer> Timers = new();

    public static void AddJob(Action job, Action<Schedule> schedule)
    {
        var settings = new Schedule();
        schedule(settings);
        void Run(object _)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Scheduled job {name} failed", settings.Name);
            }
        }

        lock (Timers)
        {
            Timers.Add(new Timer(Run, null, settings.RunNow ? TimeSpan.Zero : settings.Interval, settings.Interval));
        }
    }
}

public class Schedule
{
    internal string Name { get; private set; }
    internal bool RunNow { get; private set; }
    internal TimeSpan Interval { get; set; } = Timeout.InfiniteTimeSpan;

    public Schedule WithName(string name)
    {
        Name = name;
        return this;
    }

    public Schedule ToRunNow()
    {
        RunNow = true;
        return this;
    }

    public TimeUnit AndEvery(int interval) => new(this, interval);
}

public class TimeUnit(Schedule schedule, int interval)
{
    public void Hours() => schedule.Interval = TimeSpan.FromHours(interval);
}
