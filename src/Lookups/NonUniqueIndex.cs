/*
 * Groups lookup items by a key taken from each item. It keeps one subset per key, plus a separate
 * subset for null keys, and puts the optional null item in its key's group ahead of the rest.
 * Recreate refills the groups without events and RaiseResetEvents then notifies listeners, so
 * callers run them in that order.
 */
using Elvatra.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Maintains an index mapping keys to items.  Multiple items can map to the same
/// key.
/// </summary>
/// <typeparam name="TKey">Index key type.</typeparam>
/// <typeparam name="TValue">Internal lookup item type.</typeparam>
public sealed class NonUniqueIndex<TKey, TValue> : IMaintainableIndex<TValue>
	where TValue : LookupItem
{
	readonly Func<TValue, TKey> getKeyValueDelegate;
	readonly TValue nullItem;

	readonly LookupItemSubset<TValue> itemsForNullKey = new LookupItemSubset<TValue>();
	readonly Dictionary<TKey, LookupItemSubset<TValue>> itemsByKey = [];

	internal NonUniqueIndex(Func<TValue, TKey> getKeyValueDelegate, TValue nullItemIfIncluded)
	{
		Param.RequireNotNull(getKeyValueDelegate, nameof(getKeyValueDelegate));

		this.getKeyValueDelegate = getKeyValueDelegate;
		nullItem = nullItemIfIncluded;
	}

	void IMaintainableIndex<TValue>.Recreate(List<TValue> items)
	{
		Param.RequireNotNull(items, nameof(items));

		// Subsets are emptied, not removed, so a subset already returned by GetItems stays the
		// live list for its key. A key with no items left keeps an empty subset.
		itemsForNullKey.ClearNoEvents();
		foreach (var subset in itemsByKey.Values)
		{
			subset.ClearNoEvents();
		}

		if (nullItem is not null)
		{
			var keyForNull = getKeyValueDelegate(nullItem);
			GetOrCreateSubsetForKey(keyForNull).AddNoEvents(nullItem);
		}

		for (int i = 0; i < items.Count; i++)
		{
			var item = items[i];
			var key = getKeyValueDelegate(item);

			var keySubset = GetOrCreateSubsetForKey(key);
			keySubset.AddNoEvents(item);
		}

		itemsForNullKey.TrimExcess();
		foreach (var subset in itemsByKey.Values)
		{
			subset.TrimExcess();
		}
	}

	void IMaintainableIndex<TValue>.RaiseResetEvents()
	{
		itemsForNullKey.RaiseResetEvent();
		foreach (var subset in itemsByKey.Values)
		{
			subset.RaiseResetEvent();
		}
	}

	int IMaintainableIndex<TValue>.TotalListenerCount
	{
		get
		{
			return itemsForNullKey.TotalListenerCount
				+ itemsByKey.Values.Sum(items => items.TotalListenerCount);
		}
	}

	int IMaintainableIndex<TValue>.MaxListenerCount
	{
		get
		{
			// Max throws on an empty sequence, hence the zero fallback when no key has been
			// stored.
			return Math.Max(itemsForNullKey.MaxListenerCount,
				itemsByKey.Count == 0 ? 0 : itemsByKey.Values.Max(items => items.MaxListenerCount));
		}
	}

	LookupItemSubset<TValue> GetOrCreateSubsetForKey(TKey key)
	{
		if (key is null)
		{
			return itemsForNullKey;
		}

		if (!itemsByKey.TryGetValue(key, out var subset))
		{
			subset = new LookupItemSubset<TValue>();
			itemsByKey.Add(key, subset);
		}

		return subset;
	}

	/// <summary>
	/// Asking for an unseen key creates and stores an empty subset, so Keys also grows with
	/// queries, not only with Recreate.
	/// </summary>
	public IList<TValue> GetItems(TKey key)
	{
		return GetOrCreateSubsetForKey(key);
	}

	public IEnumerable<TKey> Keys => itemsByKey.Keys;
}
