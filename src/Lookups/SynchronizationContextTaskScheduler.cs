/*
 * Runs tasks by posting them to one synchronization context, whose callback executes each posted
 * task.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Lookups;

/// <summary>
/// Task scheduler that works on a synchronization context.
/// </summary>
sealed class SynchronizationContextTaskScheduler : TaskScheduler
{
	readonly SendOrPostCallback sendOrPostCallback;
	readonly SynchronizationContext synchronizationContext;

	public SynchronizationContextTaskScheduler(SynchronizationContext synchronizationContext)
	{
		this.synchronizationContext = synchronizationContext ?? throw new ArgumentNullException(nameof(synchronizationContext));
		// The delegate is built once, so each QueueTask posts the same delegate with the task as
		// its state.
		this.sendOrPostCallback = state => TryExecuteTask((Task)state!);
	}

	/// <summary>
	/// The context runs one task at a time.
	/// </summary>
	public override int MaximumConcurrencyLevel => 1;

	protected override void QueueTask(Task task)
	{
		synchronizationContext.Post(sendOrPostCallback, task);
	}

	protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
	{
		// A task runs inline only when the calling thread is already inside the same context;
		// otherwise it waits for its posted turn.
		return SynchronizationContext.Current == synchronizationContext && TryExecuteTask(task);
	}

	protected override IEnumerable<Task> GetScheduledTasks()
	{
		return Enumerable.Empty<Task>();
	}
}
