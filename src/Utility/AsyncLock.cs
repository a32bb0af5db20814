using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Utility
{
    public sealed partial class AsyncLock : IDisposable
    {
        /// <summary>
        /// Callers wait on this semaphore to take the lock; the Releaser returned to them gives the
        /// lock back when disposed.
        /// </summary>
        private readonly SemaphoreSlim semaphore;
        private readonly Task<IDisposable> completedReleaserTask;

        internal bool IsLocked
        {
            get;
        }

        private sealed partial class Releaser : IDisposable
        {
            private readonly AsyncLock toRelease;
        }
    }
}
