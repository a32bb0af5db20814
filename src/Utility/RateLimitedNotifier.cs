using System;
using System.Threading;

namespace Elvatra.Common.Utility;

/// <summary>
/// A class that handles rate limiting change notifications.
/// </summary>
/// <remarks>When a change notification is submitted, a delay is applied before publishing
/// the change. If multiple changes are made within that window, they will all be quashed
/// into a single change notification.</remarks>
public partial class RateLimitedNotifier : IDisposable
{
	#region Constants

	/// <summary>
	/// The state field holds one of these two values, so a pending notice can be tracked with a
	/// single int.
	/// </summary>
	private const int IdleState = 0;

	private const int NotificationPendingState = 1;

	#endregion

	#region Member Variables

	private readonly long delayMilliseconds;

	private readonly SendOrPostCallback notifyCallback;

	private readonly Timer timer;

	private readonly SynchronizationContext synchronizationContext;

	/// <summary>
	/// Kept as an int rather than a bool so it can be swapped atomically between the two state
	/// constants.
	/// </summary>
	private int state;

	#endregion

	#region Constructors

	/// <summary>
	/// The notice is posted to the SynchronizationContext current at construction, or to the
	/// thread pool when there is none.
	/// </summary>
	public RateLimitedNotifier(Action notify, TimeSpan delay)
	{
		Param.RequireNotNull(notify, nameof(notify));

		this.delayMilliseconds = (long)delay.TotalMilliseconds;
		this.synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
		this.notifyCallback = _ =>
		{
			Interlocked.Exchange(ref this.state, IdleState);
			notify();
		};
		this.timer = new Timer(this.TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
	}

	#endregion

	#region Public Member Functions

	/// <summary>
	/// Starts the delay unless a notice is already pending, in which case this one joins it.
	/// </summary>
	public void Notify()
	{
		if (Interlocked.CompareExchange(ref this.state, NotificationPendingState, IdleState) == IdleState)
		{
			this.timer.Change(this.delayMilliseconds, Timeout.Infinite);
		}
	}

	public void Dispose()
	{
		this.timer.Dispose();
	}

	#endregion

	#region Private Member Functions

	/// <summary>
	/// Runs on a timer thread, so the callback is posted to the captured context instead of being
	/// called here.
	/// </summary>
	private void TimerCallback(object ignoredState)
	{
		// Any failure while posting is swallowed so that a throw never escapes on the timer
		// thread.
		try
		{
			synchronizationContext.Post(notifyCallback, null);
		}
		catch
		{
		}
	}

	#endregion
}
