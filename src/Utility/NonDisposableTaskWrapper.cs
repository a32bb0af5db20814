/*
 * Wraps a Task<T> so callers can await it and read its status, while the wrapper itself exposes
 * none of the task's other members, such as Dispose.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Elvatra.Common.Utility
{
    public readonly record struct NonDisposableTaskWrapper<T>
    {
        private readonly Task<T> task;

        public NonDisposableTaskWrapper(Task<T> task)
        {
            this.task = task;
        }

        /// <summary>
        /// Returning the task's own awaiter lets callers write await on the wrapper and get the
        /// task's result or exception.
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => this.task.GetAwaiter();
        public TaskStatus Status => task.Status;

        /// <inheritdoc cref="Task.IsCompleted"/>
        public bool IsCompleted => task.IsCompleted;

        /// <inheritdoc cref="Task.IsCanceled"/>
        public bool IsCanceled => task.IsCanceled;

        /// <inheritdoc cref="Task.IsFaulted"/>
        public bool IsFaulted => task.IsFaulted;
    }
}
