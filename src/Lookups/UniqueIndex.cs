/*
 * Maps each key taken from a lookup item to one item. Items whose key is null go to a separate
 * list, and the optional null item is indexed like any other. Recreate rebuilds both without
 * events, and RaiseResetEvents notifies only the null-key list's listeners.
 */
using Elvatra.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Maintains an index mapping keys to a single, unique item.
/// </summary>
/// <typeparam name="TKey">Index key type.</typeparam>
/// <typeparam name="TValue">Internal lookup item type.</typeparam>
public sealed class UniqueIndex<TKey, TValue> : IMaintainableIndex<TValue>
	where TValue : LookupItem
{
	readonly Func<TValue, TKey> getKeyValueDelegate;
	readonly TValue nullItem;

	readonly LookupItemSubset<TValue> itemsForNullKey = new LookupItemSubset<TValue>();
	readonly Dictionary<TKey, TValue> itemsByKey = [];

	internal UniqueIndex(Func<TValue, TKey> getKeyValueDelegate, TValue nullItemIfIncluded)
	{
		Param.RequireNotNull(getKeyValueDelegate, nameof(getKeyValueDelegate));

		this.getKeyValueDelegate = getKeyValueDelegate;
		nullItem = nullItemIfIncluded;
	}

	void IMaintainableIndex<TValue>.Recreate(List<TValue> items)
	{
		Param.RequireNotNull(items, nameof(items));

		itemsForNullKey.ClearNoEvents();
		itemsByKey.Clear();

		if (nullItem is not null)
		{
			var keyForNull = getKeyValueDelegate(nullItem);
			if (keyForNull is null)
			{
				itemsForNullKey.AddNoEvents(nullItem);
			}
			else
			{
				itemsByKey.Add(keyForNull, nullItem);
			}
		}

		for (int i = 0; i < items.Count; i++)
		{
			var item = items[i];
			var keyValue = getKeyValueDelegate(item);
			if (keyValue is null)
			{
				itemsForNullKey.AddNoEvents(item);
			}
			else
			{
				// Dictionary.Add throws on a repeated key, so the null item's key and every item's
				// key must all differ.
				itemsByKey.Add(keyValue, item);
			}
		}

		itemsForNullKey.TrimExcess();
	}

	void IMaintainableIndex<TValue>.RaiseResetEvents()
	{
		itemsForNullKey.RaiseResetEvent();
	}

	int IMaintainableIndex<TValue>.TotalListenerCount => itemsForNullKey.TotalListenerCount;
	int IMaintainableIndex<TValue>.MaxListenerCount => itemsForNullKey.MaxListenerCount;

	/// <summary>
	/// The returned list is the live subset, refilled in place by Recreate.
	/// </summary>
	public IList<TValue> GetItemsForNullKey() => itemsForNullKey;

	TValue GetItemForNullKey()
	{
		if (itemsForNullKey.Count == 0)
		{
			return null;
		}
		else if (itemsForNullKey.Count > 1)
		{
			// Several items may share the null key in the index, but a single-item lookup for that
			// key then fails.
			throw new InvalidOperationException("Multiple values for null key");
		}

		return itemsForNullKey[0];
	}

	public TValue GetItem(TKey key)
	{
		if (key is null)
		{
			return GetItemForNullKey();
		}

		// An unknown key yields null rather than throwing.
		return itemsByKey.GetValueOrDefault(key);
	}
}
