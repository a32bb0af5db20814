using Elvatra.Common.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Mutable list of weak action listeners used for notifications.  This structure
/// is a value type that should be passed by reference only.
/// </summary>
/// <remarks>
/// <para>
/// This is a list of 0 or more weak actions.  They are stored in a strong-reference
/// list, and when the action listeners delegate is called, it makes a copy of the 
/// list, walking through all values in turn.  
/// 
/// If an action has been collected, it's removed from the collection.  No other
/// structure is allowed to remove items from the list.
/// </para> 
/// </remarks>
readonly struct WeakListenerList
{
	/// <summary>
	/// Holds strong references to WeakListener wrappers. The actions themselves stay weak and can
	/// be collected.
	/// </summary>
	readonly List<WeakListener> weakListeners;

	public int Count => weakListeners.Count;

	WeakListenerList(List<WeakListener> weakListeners)
	{
		this.weakListeners = weakListeners;
	}

	public static WeakListenerList Create() => new WeakListenerList(new List<WeakListener>());

	/// <summary>
	/// The list holds the action weakly; the returned handle keeps it alive and, when disposed,
	/// disconnects it.
	/// </summary>
	public LifetimeHandle Add(Action action)
	{
		Param.RequireNotNull(action, nameof(action));

		var listener = new WeakListener(new WeakReference<Action>(action));
		lock (weakListeners)
		{
			weakListeners.Add(listener);
		}
		return new LifetimeHandle(action, listener);
	}

	public void Notify()
	{
		foreach (var action in GetActions())
			action();
	}

	/// <summary>
	/// The live actions; entries whose action is gone are removed here.
	/// </summary>
	public IList<Action> GetActions()
	{
		var actions = new List<Action>();
		lock (weakListeners)
		{
			weakListeners.RemoveAll(listener => !listener.TryGetAction(out _));
			foreach (var listener in weakListeners)
			{
				if (listener.TryGetAction(out var action))
					actions.Add(action);
			}
		}
		return actions;
	}

	/// <summary>
	/// Wraps a weak reference so a listener never keeps the target of its action alive.
	/// </summary>
	sealed class WeakListener(WeakReference<Action> weakReference) : IWeakListener
	{
		public bool IsAlive
		{
			get
			{
				// Becomes false once the action's target has been collected, and that is the
				// signal for removal.
				return weakReference.TryGetTarget(out _);
			}
		}

		public bool TryGetAction(out Action action) => weakReference.TryGetTarget(out action!);

		/// <summary>
		/// Lets go of the action, so the list drops this entry at its next walk.
		/// </summary>
		public void Disconnect() => weakReference.SetTarget(null!);
	}
}
