/*
 * Runs background syncs through an ISyncService on a timed schedule. StartAsync reads the stored
 * last sync time and builds a SleepAwareTimer whose four intervals each queue a SyncKind. It then
 * starts a background loop that takes kinds from the queue one at a time and awaits the matching
 * handler, so syncs from this engine run in sequence and never overlap. StopAsync disposes the
 * timer, closes and cancels the queue, and waits up to 30 seconds for the loop. Both dispose
 * methods call StopAsync before releasing the queue, token source and task context.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CSharpFunctionalExtensions;
using Microsoft.VisualStudio.Threading;
using Serilog;
using Brinefen.Agent.DataModels.Interfaces.Hosting.Abstractions;
using Brinefen.Agent.DataModels.Interfaces.SyncEngine;
using EvroBex.Svc.Services;

namespace Brinefen.Agent.Features.SyncEngine;

public class SyncEngine : ISyncEngine, ICanInitCleanupAsync, ICanStartStopAsync, IDisposable, System.IAsyncDisposable
{
    private readonly ISyncService _syncService;
    /// <summary>
    /// Unbounded and first-in first-out, so the same kind can be queued many times, for example
    /// when the large and tiny timers fire together.
    /// </summary>
    private readonly BlockingCollection<SyncKind> _eventQueue;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly JoinableTaskContext _joinableTaskContext;

    /// <summary>
    /// Stays null until StartAsync assigns it; StopAsync guards its use with a null check.
    /// </summary>
    private SleepAwareTimer _timer = null!;
    private JoinableTask _eventLoopTask = null!;
    /// <summary>
    /// Set by the first StopAsync call and never cleared.
    /// </summary>
    private bool _isStopped;

    /// <summary>
    /// The four intervals are read when StartAsync builds the timer, so changing them after start
    /// only changes the log names built by SyncHandlers.
    /// </summary>
    public TimeSpan LargeSyncInterval { get; set; } = TimeSpan.FromHours(6);

    public TimeSpan MediumSyncInterval { get; set; } = TimeSpan.FromHours(2);

    public TimeSpan SmallSyncInterval { get; set; } = TimeSpan.FromMinutes(15);

    public TimeSpan TinySyncInterval { get; set; } = TimeSpan.FromMinutes(1);

    public SyncEngine(ISyncService syncService)
    {
        _syncService = syncService;
        _eventQueue = new BlockingCollection<SyncKind>();
        _joinableTaskContext = new JoinableTaskContext();
        _cancellationTokenSource = new CancellationTokenSource();
    }

    private async Task EventLoopAsync()
    {
        Log.Debug("SyncEngine: EventLoop started.");
        try
        {
            // Blocks a pool thread while the queue is empty; the loop ends when adding is
            // completed and the queue is drained, or throws on cancellation, which can leave
            // queued kinds unrun.
            foreach (var syncKind in _eventQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                await EventLoopDispatchAsync(syncKind).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_cancellationTokenSource.Token.IsCancellationRequested)
        {
            Log.Debug("SyncEngine: EventLoop was cancelled.");
        }

        Log.Debug("SyncEngine: EventLoop stopped.");
    }

    private async Task EventLoopDispatchAsync(SyncKind syncKind)
    {
        // SyncHandlers builds a new dictionary on each access, so names show the current
        // intervals, e.g. "Full Sync (06:00:00)" for 6 hours.
        if (!SyncHandlers.TryGetValue(syncKind, out var handler))
        {
            Log.Error("Invalid SyncKind {sync}", syncKind);
            return;
        }

        try
        {
            // Tiny syncs are quiet, so the one-minute runs add no start or complete log lines.
            var (sync, name, quiet) = handler;

            if (!quiet)
                Log.Information("Sync {name} is starting.", name);

            await sync(_syncService).ConfigureAwait(false);

            if (!quiet)
                Log.Information("Sync {name} complete.", name);
        }
        catch (Exception ex)
        {
            // Catching every error keeps one failed sync from ending the loop; the next queued
            // kind still runs.
            Log.Error(ex, "Sync caught an error.");
        }
    }

    /// <summary>
    /// ForcedFull and LargeScheduled both run LargeSync and differ only in their log name.
    /// </summary>
    private Dictionary<SyncKind, (Func<ISyncService, Task> sync, string? name, bool quiet)> SyncHandlers => new()
    {
        [SyncKind.ForcedFull] = (e => e.LargeSync(), "Forced Sync", false),
        [SyncKind.LargeScheduled] = (e => e.LargeSync(), $"Full Sync ({LargeSyncInterval})", false),
        [SyncKind.MediumScheduled] = (e => e.MediumSync(), $"Medium ({MediumSyncInterval}) Sync", false),
        [SyncKind.SmallScheduled] = (e => e.SmallSync(), $"Short ({SmallSyncInterval}) Sync", false),
        [SyncKind.TinyScheduled] = (e => e.TinySync(), null, true)
    };

    public Task InitAsync()
    {
        return Task.CompletedTask;
    }

    public Task CleanupAsync()
    {
        return Task.CompletedTask;
    }

    public Task StartAsync()
    {
        Log.Debug("Starting the engine scheduler...");

        // We need to know the database time for the last sync so that
        // we set the timer base back to that value if it was too long ago.
        var lastSyncTimeResult = _syncService.GetLastSyncTime();
        // A failed read becomes null, and the timer then gets no stored base.
        DateTime? lastSyncTime = !lastSyncTimeResult.IsFailure ? lastSyncTimeResult.Value : null;

        // Create our sync timer.
        _timer = SleepAwareTimer
            .New()
            .Add(SyncPriority.High, LargeSyncInterval, () => { QueueSync(SyncKind.LargeScheduled); })
            .Add(SyncPriority.Medium, MediumSyncInterval, () => { QueueSync(SyncKind.MediumScheduled); })
            .Add(SyncPriority.Low, SmallSyncInterval, () => { QueueSync(SyncKind.SmallScheduled); })
            .Add(SyncPriority.Low, TinySyncInterval, () => { QueueSync(SyncKind.TinyScheduled); })
            .Create(TinySyncInterval, lastSyncTime); // Our base time is from database

        // Writes back the base the timer chose whenever it differs from the stored value,
        // including when nothing was read.
        if (lastSyncTime != _timer.Base) _syncService.SetLastSyncTime(_timer.Base);

        Log.Debug("Starting the engine event loop...");

        // Note that RunAsync() takes over and runs the task on current thread
        // until the first await (where it is moved to a thread from the thread pool)
        _eventLoopTask = _joinableTaskContext.Factory.RunAsync(async () =>
        {
            // Pull it back to the thread pool
            await Task.Yield();

            // Continue in the background
            await EventLoopAsync().ConfigureAwait(false);
        });

        // Returns without waiting for the loop, which keeps running in the background.
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // We not to be called a few times in a row
        if (_isStopped)
            return;

        // Set before the first await, so a repeated call returns at once.
        _isStopped = true;

        Log.Debug("Stopping the engine...");

        // Stop the scheduler
        _timer?.Dispose();
        // Timer callbacks still in flight reach QueueSync, which stops accepting kinds once adding
        // is completed below.
        _timer = null!;

        // Finish the event queue
        if (!_eventQueue.IsAddingCompleted)
            _eventQueue.CompleteAdding();

        // Cancel it even if the queue is already empty
        await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);

        // Skipped when StartAsync never ran.
        if (_eventLoopTask != null!)
            try
            {
                var joinTask = _eventLoopTask.JoinAsync();
                // On timeout the loop is left running; handlers get no token, so a sync in
                // progress isn't cancelled.
                var timeoutTask = Task.Delay(30000); // 30 seconds

                if (await Task.WhenAny(joinTask, timeoutTask).ConfigureAwait(false) == timeoutTask)
                    Log.Warning("Event loop did not stop within the timeout period.");
            }
            catch (OperationCanceledException)
            {
                // May be already disposed
            }

        Log.Debug("Engine stopped.");
    }

    public Task QueueSync(SyncKind syncKind)
    {
        try
        {
            // The result of TryAdd is ignored, and the returned task completes at once because
            // queueing doesn't wait for the sync.
            if (!_eventQueue.IsAddingCompleted) _eventQueue.TryAdd(syncKind);
        }
        catch (ObjectDisposedException)
        {
            // May be already disposed - doesn't matter
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Blocks the caller until StopAsync finishes, using the engine's own JoinableTaskContext.
        _joinableTaskContext.Factory.Run(async () =>
        {
            await StopAsync().ConfigureAwait(false);
        });

        // Released only after StopAsync, since the loop and QueueSync use these objects.
        _eventQueue.Dispose();
        _cancellationTokenSource.Dispose();
        _joinableTaskContext.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);

        _eventQueue.Dispose();
        _cancellationTokenSource.Dispose();
        _joinableTaskContext.Dispose();
    }
}
