/*
 * Retries an async operation that reports success as a bool. Between attempts it waits an
 * exponentially growing delay, capped, with random jitter added. An async lock serialises
 * ExecuteAsync calls on the same instance. Delays go through ITime rather than Task.Delay
 * directly.
 */
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Serilog;
using EvroBex.Tools.Time;

namespace EvroBex.Svc.Services.Backoff;

public class ExponentialBackoff
{
    /// <summary>
    /// Lets a caller choose the retry limits for each instance it creates.
    /// </summary>
    public delegate ExponentialBackoff Factory(int maxRetries, int delayMilliseconds, int maxDelayMilliseconds);
    private readonly int maxRetries;
    private readonly int delayMilliseconds;
    private readonly int maxDelayMilliseconds;
    private readonly Random _random;
    private readonly AsyncLock initializeLock = new();
    private readonly ILogger _logger;
    private readonly ITime _time;

    public ExponentialBackoff(ITime time, ILogger logger, int maxRetries, int delayMilliseconds, int maxDelayMilliseconds)
    {
        _time = time;
        _logger = logger;
        this.maxRetries = maxRetries;
        this.delayMilliseconds = delayMilliseconds;
        this.maxDelayMilliseconds = maxDelayMilliseconds;
        _random = new Random();
    }

    /// <summary>
    /// Calls the operation up to maxRetries + 1 times and returns true on the first success, or
    /// false once every attempt has failed. With maxRetries 0 there is one attempt and no delay.
    /// Exceptions from the operation are not caught.
    /// </summary>
    public async Task<bool> ExecuteAsync(Func<Task<bool>> operation)
    {
        using (await initializeLock.LockAsync())
        {
            var retryCount = 0;

            while (true)
            {
                if (await operation())
                {
                    return true;
                }

                retryCount++;

                if (retryCount > maxRetries)
                {
                    return false;
                }

                int delay = CalculateDelay(retryCount);
                _logger.Information("Retrying live chat connection after {delay}ms delay. Attempt {retryCount}", delay, retryCount);
                await _time.Delay(delay);
            }
        }
    }

    /// <summary>
    /// The first retry already doubles the base delay. With base 2000 and cap 5000: retry 1 gives
    /// 4000, and retry 2 gives 8000, capped to 5000. Each delay then adds 0–99 ms of jitter.
    /// </summary>
    private int CalculateDelay(int retryCount)
    {
        int exponentialDurationMs = (int)(delayMilliseconds * Math.Pow(2, retryCount));
        int jitterMs = _random.Next(0, 100);

        return Math.Min(exponentialDurationMs, maxDelayMilliseconds) + jitterMs;
    }
}
