using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Elvatra.Common.Utility;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that can be reset to have entirely new contents with one event.
/// </summary>
/// <typeparam name="T">The type the collection contains.</typeparam>
public class ResettableCollection<T> : ObservableCollection<T>, ICanForceResetEvents
{
	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="ResettableCollection{T}"/> class.
	/// </summary>
	public ResettableCollection()
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ResettableCollection{T}"/> class.
	/// </summary>
	/// <param name="collection">The seed contents for the collection.</param>
	public ResettableCollection(IEnumerable<T> collection)
	{
		Param.RequireNotNull(collection, "collection");

		// Fills the inner list directly, so construction raises no change events.
		this.Items.AddRange(collection);
	}

	#endregion

	#region Public Member Functions

	/// <summary>
	/// Resets the contents of this collection to the given enumerable.
	/// </summary>
	/// <param name="newContents">
	/// The new contents of this collection, cannot by <see langword="null"/>. The references are copied
	/// into this collection, meaning this collection contains references even if the passed enumerable
	/// is mutated afterward.
	/// </param>
	public virtual void Reset(IEnumerable<T> newContents)
	{
		// Checked here as well so the error names this overload's caller.
		Param.RequireNotNull(newContents, "newContents");

		Reset(newContents, trySimplifyEvent: false);
	}

	/// <summary>
	/// Resets the contents of this collection to the given enumerable.
	/// </summary>
	/// <param name="newContents">
	/// The new contents of this collection, cannot by <see langword="null"/>. The references are copied
	/// into this collection, meaning this collection contains references even if the passed enumerable
	/// is mutated afterward.
	/// </param>
	/// <param name="trySimplifyEvent">If true, a simplified change event is raised when possible.</param>
	public virtual void Reset(IEnumerable<T> newContents, bool trySimplifyEvent)
	{
		Param.RequireNotNull(newContents, "newContents");

		if (trySimplifyEvent)
		{
			// Materialised once so that Count and indexing do not enumerate a lazy source several
			// times.
			IList<T> newContentsList = (newContents as IList<T>) ?? newContents.ToList();
			newContents = newContentsList;

			// Only sizes equal, one larger or one smaller are tried as single edits; any other
			// size falls through to a full reset.
			if (this.Count == newContentsList.Count)
			{
				if (TryReplace(newContentsList))
				{
					return;
				}
			}
			else if (newContentsList.Count == this.Count + 1)
			{
				if (TryAdd(newContentsList))
				{
					return;
				}
			}
			else if (newContentsList.Count == this.Count - 1)
			{
				if (TryRemove(newContentsList))
				{
					return;
				}
			}
		}

		// The inner list is changed directly so that only the one reset notice from
		// RaiseResetEvents goes out.
		// Copied before the clear, since newContents may be a view of this collection.
		List<T> contents = newContents.ToList();
		this.Items.Clear();
		this.Items.AddRange(contents);
		RaiseResetEvents();
	}
	#endregion

	#region Private Member Functions

	/// <summary>
	/// Succeeds if at most one position differs by reference; with none differing, it returns true
	/// and raises nothing.
	/// </summary>
	private bool TryReplace(IList<T> newContents)
	{
		int replaceIndex = -1;

		for (int i = 0; i < this.Count; i++)
		{
			if (!object.ReferenceEquals(this[i], newContents[i]))
			{
				if (replaceIndex != -1)
				{
					return false;
				}

				replaceIndex = i;
			}
		}

		if (replaceIndex >= 0)
		{
			// Calls base so the override in ResetOnlyCollection does not throw; raises a single
			// Replace notice.
			base.SetItem(replaceIndex, newContents[replaceIndex]);
		}

		return true;
	}
	/// <summary>
	/// Walks the current list, keeping to new items in order by reference; exactly one skipped item
	/// is allowed. E.g. [a,b,c] to [a,c] removes index 1.
	/// </summary>
	private bool TryRemove(IList<T> newContents)
	{
		int newContentsIndex = 0;
		int removeIndex = -1;

		for (int i = 0; i < this.Count; i++)
		{
			if ((newContentsIndex < newContents.Count) && (object.ReferenceEquals(this[i], newContents[newContentsIndex])))
			{
				newContentsIndex++;
			}
			else if (removeIndex == -1)
			{
				removeIndex = i;
			}
			else
			{
				return false;
			}
		}

		// newContents is exactly one shorter, so if no item was skipped the last old item is left
		// over and removeIndex is never -1 here.
		base.RemoveItem(removeIndex);
		return true;
	}
	/// <summary>
	/// Mirror of TryRemove: walks the new list and allows exactly one item not found in order. E.g.
	/// [a,c] to [a,b,c] inserts b at 1.
	/// </summary>
	private bool TryAdd(IList<T> newContents)
	{
		int currentIndex = 0;
		int addIndex = -1;

		for (int i = 0; i < newContents.Count; i++)
		{
			if ((currentIndex < this.Count) && (object.ReferenceEquals(newContents[i], this[currentIndex])))
			{
				currentIndex++;
			}
			else if (addIndex == -1)
			{
				addIndex = i;
			}
			else
			{
				return false;
			}
		}

		// Calls base so a reset-only subclass can still insert, raising one Add notice.
		base.InsertItem(addIndex, newContents[addIndex]);
		return true;
	}
	/// <summary>
	/// Forces this collection to raise a complete reset in both collection change and property change events.
	/// </summary>
	public virtual void RaiseResetEvents()
	{
		// Count and the indexer are announced first, then the collection reset, so bound views see
		// one refresh.
		OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
		OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
		OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
	}

	#endregion
}
