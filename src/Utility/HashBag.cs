/*
 * A multiset: a dictionary from each distinct item to its positive count, plus a running total of
 * all counts. Count is the number of distinct items and TotalCount is the sum of counts. Each path
 * that changes counts also updates totalCount, and a count that drops to zero removes its key, so
 * the dictionary never holds a zero count. Enumeration yields one ItemCountPair per distinct item,
 * in dictionary order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Elvatra.Common.Utility
{
    [DebuggerDisplay("Count = {Count}, TotalCount = {TotalCount}")]
    [DebuggerTypeProxy(typeof(HashBag<>.DebuggerProxy))]
    public class HashBag<T> : IBag<T>
    {
        private readonly Dictionary<T, int> counts;
        /// <summary>
        /// Sum of all counts, kept in step with counts by Add, Clear and the indexer setter.
        /// </summary>
        private int totalCount;

        public HashBag()
            : this((IEqualityComparer<T>)null)
        {
        }

        public HashBag(IEqualityComparer<T> comparer)
        {
            // A null comparer means default equality for T.
            this.counts = new Dictionary<T, int>(comparer ?? EqualityComparer<T>.Default);
        }

        public HashBag(IEnumerable<T> items)
            : this(items, null)
        {
        }

        public HashBag(IEnumerable<T> items, IEqualityComparer<T> comparer)
            : this(comparer)
        {
            Param.RequireNotNull(items, nameof(items));

            foreach (T item in items)
            {
                Add(item);
            }
        }

        public HashBag(IEnumerable<ItemCountPair<T>> items)
            : this(items, null)
        {
        }

        public HashBag(IEnumerable<ItemCountPair<T>> items, IEqualityComparer<T> comparer)
            : this(comparer)
        {
            Param.RequireNotNull(items, nameof(items));

            foreach (ItemCountPair<T> item in items)
            {
                // Each pair adds its count, so a repeated item accumulates: (a, 2) followed by (a,
                // 3) gives a count of 5.
                Add(item);
            }
        }

        public void Add(T item)
        {
            Param.RequireNotNull(item, nameof(item));
            Add(item, 1);
        }

        public void Add(ItemCountPair<T> item)
        {
            Add(item.Item, item.Count);
        }

        public void Add(T item, int count)
        {
            Param.RequireNotNull(item, nameof(item));
            Param.RequireGreaterThanOrEqualToZero(count, nameof(count));

            // Adding zero does nothing, so no zero-count entry is created.
            if (count == 0)
            {
                return;
            }

            // The indexer reads 0 for an absent item, so a new item starts at count.
            counts[item] = this[item] + count;
            totalCount += count;
        }

        public void Clear()
        {
            counts.Clear();
            totalCount = 0;
        }

        public bool Remove(T item)
        {
            return Remove(item, 1);
        }

        public bool Remove(ItemCountPair<T> item)
        {
            return Remove(item.Item, item.Count);
        }

        public bool Remove(T item, int count)
        {
            Param.RequireNotNull(item, nameof(item));
            Param.RequireGreaterThanOrEqualToZero(count, nameof(count));

            if (count == 0)
            {
                // Removing zero always succeeds, even for an absent item.
                return true;
            }

            int existingCount = this[item];
            // All or nothing: with a count of 3, Remove(item, 5) returns false and changes
            // nothing, while Remove(item, 2) leaves 1.
            if (existingCount < count)
            {
                return false;
            }

            // The setter adjusts totalCount and drops the key when the result is 0.
            this[item] = existingCount - count;
            return true;
        }

        public bool Contains(T item)
        {
            Param.RequireNotNull(item, nameof(item));
            // Key presence means a positive count, since zero counts are never stored.
            return counts.ContainsKey(item);
        }

        public bool Contains(ItemCountPair<T> item)
        {
            // A pair with count 0 counts as contained even when the item is absent.
            return this[item.Item] >= item.Count;
        }

        public void CopyTo(ItemCountPair<T>[] array, int arrayIndex)
        {
            Param.RequireNotNull(array, nameof(array));

            foreach (ItemCountPair<T> element in this)
            {
                array[arrayIndex] = element;
                // checked makes an index overflow throw instead of wrapping around.
                arrayIndex = checked(arrayIndex + 1);
            }
        }

        public int Count
        {
            get { return counts.Count; }
        }

        public int TotalCount
        {
            get
            {
                return totalCount;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<ItemCountPair<T>> GetEnumerator()
        {
            return counts.Select(kvp => new ItemCountPair<T>(kvp.Key, kvp.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public int this[T item]
        {
            get
            {
                counts.TryGetValue(item, out int count);
                return count;
            }

            set
            {
                Param.RequireNotNull(item, nameof(item));
                Param.RequireGreaterThanOrEqualToZero(value, nameof(value));

                // Applies the difference from the old count: setting 1 on a count of 3 subtracts 2
                // from the total.
                totalCount += value - this[item];

                if (value == 0)
                {
                    counts.Remove(item);
                }
                else
                {
                    counts[item] = value;
                }
            }
        }

        internal class DebuggerProxy
        {
            private readonly HashBag<T> hashBag;

            public DebuggerProxy(HashBag<T> hashBag)
            {
                Param.RequireNotNull(hashBag, nameof(hashBag));

                this.hashBag = hashBag;
            }

            /// <summary>
            /// RootHidden shows the pairs directly under the bag in the debugger.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public ItemCountPair<T>[] Items
            {
                get
                {
                    return hashBag.ToArray();
                }
            }
        }
    }
}
