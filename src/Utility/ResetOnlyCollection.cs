using System;
using System.Collections.Generic;

namespace Elvatra.Common.Utility;

/// <summary>
/// A specialized version of <see cref="ResettableCollection{T}"/> that throws when any operation other than <see cref="ResettableCollection{T}.Reset(IEnumerable{T})"/> or
/// <see cref="ResettableCollection{T}.Reset(IEnumerable{T},bool)"/> is performed.
/// </summary>
/// <typeparam name="T">The type of items in the collection.</typeparam>
public class ResetOnlyCollection<T> : ResettableCollection<T>
{
	#region Protected Member Functions

	/// <exception cref="NotSupportedException">Always thrown.</exception>
	protected override void ClearItems()
	{
		// Every mutator throws, so contents can only change through Reset, which writes Items
		// directly and raises its own events.
		throw new NotSupportedException();
	}

	/// <exception cref="NotSupportedException">Always thrown.</exception>
	protected override void InsertItem(int index, T item)
	{
		throw new NotSupportedException();
	}

	/// <exception cref="NotSupportedException">Always thrown.</exception>
	protected override void RemoveItem(int index)
	{
		throw new NotSupportedException();
	}

	/// <exception cref="NotSupportedException">Always thrown.</exception>
	protected override void SetItem(int index, T item)
	{
		throw new NotSupportedException();
	}

	/// <exception cref="NotSupportedException">Always thrown.</exception>
	protected override void MoveItem(int oldIndex, int newIndex)
	{
		throw new NotSupportedException();
	}
	#endregion
}
