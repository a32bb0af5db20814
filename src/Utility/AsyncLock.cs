/*
 * Provides mutual exclusion that can be held across awaits, using a SemaphoreSlim with one slot.
 * LockAsync waits for the slot and hands back a shared releaser whose Dispose frees the slot. Each
 * successful LockAsync should be paired with one dispose of its result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Utility
{
    public sealed partial class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim semaphore;
        /// <summary>
        /// Built once and reused, so taking the lock without waiting needs no new task.
        /// </summary>
        private readonly Task<IDisposable> completedReleaserTask;

        internal bool IsLocked
        {
            // A current count of 0 means the single slot is taken.
            get { return this.semaphore.CurrentCount == 0; }
        }

        public AsyncLock()
        {
            this.semaphore = new SemaphoreSlim(1, 1);
            this.completedReleaserTask = Task.FromResult<IDisposable>(new Releaser(this));
        }

        /// <summary>
        /// Waits until the lock is free and takes it; disposing the result gives it back.
        /// </summary>
        public Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
        {
            Task wait = this.semaphore.WaitAsync(cancellationToken);
            if (wait.IsCompletedSuccessfully)
                return this.completedReleaserTask;

            // If the wait is cancelled or fails, this continuation is cancelled, so no releaser is
            // handed out.
            return wait.ContinueWith(
                (_, state) => (IDisposable)state,
                this.completedReleaserTask.Result,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }

        private sealed partial class Releaser : IDisposable
        {
            private readonly AsyncLock toRelease;

            internal Releaser(AsyncLock toRelease)
            {
                this.toRelease = toRelease;
            }

            public void Dispose()
            {
                // The semaphore's maximum is 1, so releasing while the slot is already free
                // throws.
                this.toRelease.semaphore.Release();
            }
        }
    }
}
