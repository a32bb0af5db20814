using Elvatra.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

namespace Elvatra.Common.DataTransfer;

/// <summary>
/// Factory methods for creating <see cref="ChangeSet{T}"/> instances.
/// </summary>
public static class ChangeSet
{
	/// <summary>
	/// Creates a change set from one collection of new items.
	/// </summary>
	/// <typeparam name="T">Item type.</typeparam>
	/// <param name="items">New items.</param>
	public static ChangeSet<T> FromNewItems<T>(ICollection<T> items)
	{
		// The caller's collection is used directly, not copied, so later changes to it show up in
		// the change set.
		Param.RequireNotNull(items, nameof(items));

		return new ChangeSet<T>
		{
			NewItems = items,
			ModifiedItems = Array.Empty<T>(),
			DeletedItems = Array.Empty<T>(),
		};
	}
}

/// <summary>
/// A set of new, modified and deleted items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
[DataContract]
[DebuggerDisplay("New = {NewItemsCount}, Modified = {ModifiedItemsCount}, Deleted = {DeletedItemsCount}")]
public class ChangeSet<T> : IEnumerable<T>
{
	/// <summary>
	/// Gets or sets the new items.
	/// </summary>
	[DataMember]
	public ICollection<T> NewItems { get; set; }

	/// <summary>
	/// Gets or sets the modified items.
	/// </summary>
	[DataMember]
	public ICollection<T> ModifiedItems { get; set; }

	/// <summary>
	/// Gets or sets the deleted items.
	/// </summary>
	[DataMember]
	public ICollection<T> DeletedItems { get; set; }

	/// <summary>
	/// Gets a value indicating whether the set contains any item.
	/// </summary>
	public bool HasChanges => this.Any();

	/// <summary>
	/// Null collections count as zero and do not throw, since members may be missing after
	/// deserialization.
	/// </summary>
	int NewItemsCount => NewItems is not null ? NewItems.Count : 0;

	int ModifiedItemsCount => ModifiedItems is not null ? ModifiedItems.Count : 0;

	int DeletedItemsCount => DeletedItems is not null ? DeletedItems.Count : 0;

	/// <summary>
	/// Gets the new items followed by the modified items.
	/// </summary>
	public IEnumerable<T> NewOrModifiedItems
	{
		// Yields lazily, so a collection that changes during enumeration is seen at the moment it
		// is read.
		get
		{
			if (NewItems is not null)
			{
				foreach (var item in NewItems)
				{
					yield return item;
				}
			}

			if (ModifiedItems is not null)
			{
				foreach (var item in ModifiedItems)
				{
					yield return item;
				}
			}
		}
	}

	/// <summary>
	/// Enumerates the new, modified and deleted items in that order.
	/// </summary>
	/// <returns>Enumerator over all items.</returns>
	public IEnumerator<T> GetEnumerator()
	{
		// Every one of the three collections may be null and is then skipped. HasChanges depends
		// on this, via Any().
		if (NewItems is not null)
		{
			foreach (var item in NewItems)
			{
				yield return item;
			}
		}

		if (ModifiedItems is not null)
		{
			foreach (var item in ModifiedItems)
			{
				yield return item;
			}
		}

		if (DeletedItems is not null)
		{
			foreach (var item in DeletedItems)
			{
				yield return item;
			}
		}
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
