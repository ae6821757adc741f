/*
 * Serializes async callers with a one-slot SemaphoreSlim. LockAsync waits for the slot and returns
 * a disposable whose Dispose releases it, so a holder wraps its work in using. There is no owner
 * tracking, so a second LockAsync from the current holder waits like any other caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nito.AsyncEx
{
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private sealed class Unlock : IDisposable
        {
            private readonly AsyncLock _owner;

            public Unlock(AsyncLock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner._semaphore.Release();
            }
        }

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _semaphore.WaitAsync(cancellationToken);
            return new Unlock(this);
        }
    }
}
