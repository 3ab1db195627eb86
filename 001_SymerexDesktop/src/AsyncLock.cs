using System;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Desktop
{
    /// <summary>
    /// A lock that can be awaited: one holder at a time, released by disposing what
    /// <see cref="LockAsync()"/> returns. It is not re-entrant.
    /// </summary>
    public sealed class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public Task<IDisposable> LockAsync()
        {
            return this.LockAsync(CancellationToken.None);
        }

        /// <summary>
        /// Completes once the lock is held; a cancelled wait never holds it.
        /// </summary>
        public async Task<IDisposable> LockAsync(CancellationToken token)
        {
            await this.semaphore.WaitAsync(token).ConfigureAwait(false);
            return new Releaser(this.semaphore);
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }

        /// <summary>
        /// Releases the lock on the first Dispose only.
        /// </summary>
        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref this.semaphore, null)?.Release();
            }
        }
    }
}
