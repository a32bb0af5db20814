using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Lookups;

/// <summary>
/// Task scheduler that works on a synchronization context.
/// </summary>
sealed class SynchronizationContextTaskScheduler : TaskScheduler
{
	/// <summary>
	/// The callback and context are fixed when the scheduler is built, and all queued work goes
	/// through this context.
	/// </summary>
	readonly SendOrPostCallback sendOrPostCallback;
	readonly SynchronizationContext synchronizationContext;

	public override int MaximumConcurrencyLevel { get; }
}
