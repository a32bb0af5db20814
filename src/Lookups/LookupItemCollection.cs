/*
 * Holds lookup items of one type behind a fixed null item whose primary key is null, and answers
 * key lookups through a private PrimaryKeyIndex plus any secondary indexes a subclass adds. The
 * real items live in the list owned by the LookupItemSubset exposed as WithoutNull, and
 * enumeration yields the null item first and then that list. Merge replaces or patches that list
 * from incoming data, rebuilds the indexes when anything changed and records version markers used
 * to skip reloads, but raises no events. Reset then refreshes display names, sorts when IsSorted
 * is true, rebuilds the indexes and raises reset events on the subset, each index, this collection
 * and the weak listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups
{
    /// <summary>
    /// Reader-facing members come from ILookupItems and loader-facing members from
    /// IMergeableLookupItems; the loader members are explicit, so they are reachable only through
    /// that interface.
    /// </summary>
    public class LookupItemCollection<T> : IEnumerable<T>, INotifyCollectionChanged, INotifyPropertyChanged, ILookupItems, IMergeableLookupItems where T : LookupItem, new()
    {
        /// <summary>
        /// Created once and never replaced, so the references handed out by NullItem,
        /// FindByPrimaryKey(null) and indexes built with the null value stay valid across every
        /// merge.
        /// </summary>
        private readonly T nullItem = new T();
        /// <summary>
        /// Owns the backing List&lt;T&gt; of real items (UnderlyingList); merges mutate that list
        /// directly, so the subset changes without raising events until RaiseResetEvent is called.
        /// </summary>
        private readonly LookupItemSubset<T> itemsWithoutNull = new LookupItemSubset<T>();
        /// <summary>
        /// Rebuilt from the list after a merge that changed it and after Clear, but not after
        /// sorting, because it stores items by key rather than list positions.
        /// </summary>
        private readonly PrimaryKeyIndex primaryKeyIndex = new PrimaryKeyIndex();
        /// <summary>
        /// Secondary indexes registered by subclasses; each is rebuilt after merges, Clear and
        /// sorts, and each gets reset events from RaiseResetEventsWithoutWeakListeners.
        /// </summary>
        private readonly List<IMaintainableIndex<T>> indexes = new List<IMaintainableIndex<T>>();

        /// <summary>
        /// Plain Action callbacks that RaiseResetEvents notifies last; they are counted by
        /// WeakListenerCount and not by the event-based listener counts.
        /// </summary>
        private readonly WeakListenerList weakListeners = WeakListenerList.Create();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        // these exist just to short cut down loading - if the server reports to us that the most recent version we can get for a lookup is a specific version
        // then if we already have that version we don't need to reload the lookup as it is the same.
        private Guid tableVersion;
        /// <summary>
        /// Zero here together with an empty tableVersion is the state NeedsFullUpdate reports;
        /// Merge clears both before working and sets them again only at its end.
        /// </summary>
        private long greatestRowVersion;

        public LookupItemCollection()
        {
            // FindByPrimaryKey(null), TryFindByPrimaryKey(null) and enumeration all hand out
            // nullItem for a null key, so a default T with a non-null key is rejected at
            // construction.
            if (!this.nullItem.IsNullValue)
                throw new InvalidOperationException("empty lookup item does not have null PK, perhaps property is not nullable?");
        }

        public IEnumerable<T> Empty { get { return EmptyEnumerator<T>.Instance; } } // can use this in data-binding initialisers where you can't reference null

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected UniqueIndex<TKey, T> AddUniqueIndex<TKey>(Func<T, TKey> getKeyValueDelegate)
        {
            // Indexes added through these protected methods include the null item; the
            // WithoutNullValue variants pass null to the index instead of nullItem.
            return AddUniqueIndex(getKeyValueDelegate, true);
        }

        protected UniqueIndex<TKey, T> AddUniqueIndexWithoutNullValue<TKey>(Func<T, TKey> getKeyValueDelegate)
        {
            return AddUniqueIndex(getKeyValueDelegate, false);
        }

        private UniqueIndex<TKey, T> AddUniqueIndex<TKey>(Func<T, TKey> getKeyValueDelegate, bool includeNullValue)
        {
            // The index is filled from the current list before it is registered, so an index added
            // after data has loaded is usable at once; later rebuilds go through RecreateIndexes.
            var index = new UniqueIndex<TKey, T>(getKeyValueDelegate, includeNullValue ? this.nullItem : null);
            this.RecreateIndex(index);
            this.indexes.Add(index);
            return index;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected NonUniqueIndex<TKey, T> AddNonUniqueIndex<TKey>(Func<T, TKey> getKeyValueDelegate)
        {
            return AddNonUniqueIndex(getKeyValueDelegate, true);
        }

        protected NonUniqueIndex<TKey, T> AddNonUniqueIndexWithoutNullValue<TKey>(Func<T, TKey> getKeyValueDelegate)
        {
            return AddNonUniqueIndex(getKeyValueDelegate, false);
        }

        private NonUniqueIndex<TKey, T> AddNonUniqueIndex<TKey>(Func<T, TKey> getKeyValueDelegate, bool includeNullValue)
        {
            // Same build-then-register order as AddUniqueIndex.
            var index = new NonUniqueIndex<TKey, T>(getKeyValueDelegate, includeNullValue ? this.nullItem : null);
            this.RecreateIndex(index);
            this.indexes.Add(index);
            return index;
        }

        public T FindByPrimaryKey(int? key)
        {
            // A null key never reaches the primary key index; it maps to the shared null item.
            if (!key.HasValue)
                return this.nullItem;

            return this.FindByPrimaryKey(key.GetValueOrDefault());

        }

        public T FindByPrimaryKey(int key)
        {
            // The index returns null for an unknown key, which is turned into an ArgumentException
            // naming the item type and the key.
            var result = this.primaryKeyIndex.Get(key);

            if (result == null)
                ThrowCannotFindByPrimaryKeyException(key);

            return result;
        }

        public T TryFindByPrimaryKey(int? key)
        {
            if (!key.HasValue)
                return this.nullItem;

            // Unlike FindByPrimaryKey, an unknown key yields null instead of throwing, while a
            // null key still yields the null item, so a null result always means a non-null key
            // that is absent.
            return this.primaryKeyIndex.Get(key.GetValueOrDefault());
        }

        LookupItem ILookupItems.TryFindByPrimaryKey(int? key)
        {
            return this.TryFindByPrimaryKey(key);
        }

        static private void ThrowCannotFindByPrimaryKeyException(int key)
        {
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Cannot find {0} with primary key {1}", typeof(T).Name, key), "key");
        }

        public string FindDefaultDisplayNameByPrimaryKey(int? key)
        {
            // A null key gives the null item's display name; an unknown key throws from
            // FindByPrimaryKey.
            return this.FindByPrimaryKey(key).DefaultDisplayName;
        }

        public T NullItem
        {
            get { return this.nullItem; }
        }

        public IList<T> WithoutNull
        {
            get { return this.itemsWithoutNull; }
        }

        public IEnumerable<T> SelectByPrimaryKeys(IEnumerable<int?> keys)
        {
            // Each key goes through FindByPrimaryKey, so null keys map to the null item and an
            // unknown key raises ArgumentException when it is reached; DependentOn ties the result
            // to this collection.
            return keys.ObservableSelect(key => this.FindByPrimaryKey(key)).DependentOn((IEnumerable<T>)this);
        }

        public IEnumerable<T> SelectByPrimaryKeys(IEnumerable<int> keys)
        {
            // Each int is wrapped as a nullable so both overloads share one mapping path.
            return this.SelectByPrimaryKeys(keys.ObservableSelect(key => new int?(key)));
        }

        public IEnumerable<T> TrySelectByPrimaryKeys(IEnumerable<int> keys)
        {
            return this.TrySelectByPrimaryKeys(keys.ObservableSelect(key => new int?(key)));
        }

        public IEnumerable<T> TrySelectByPrimaryKeys(IEnumerable<int?> keys)
        {
            // Unknown keys give null from TryFindByPrimaryKey and are dropped by the Where filter,
            // so the result can be shorter than the keys; for example keys 1, 2 and 99 with no
            // item 99 yield two items.
            return keys.ObservableSelect(key => this.TryFindByPrimaryKey(key)).Where(item => item != null).DependentOn((IEnumerable<T>)this);
        }

        public void Reset()
        {
            // Display names, order and indexes are refreshed before any event fires, so handlers
            // see the final state.
            this.ResetNoEvents();
            this.RaiseResetEvents();
        }

        LookupItem ILookupItems.FindByPrimaryKey(int? key)
        {
            return this.FindByPrimaryKey(key);
        }

        IEnumerable<LookupItem> ILookupItems.WithoutNull { get { return this.itemsWithoutNull; } }

        private List<T> UnderlyingList
        {
            get { return this.itemsWithoutNull.UnderlyingList; }
        }

        /// <summary>
        /// wasChanged becomes true whenever the list is rebuilt, any item is removed or any update
        /// arrives, even if the incoming items equal the old ones.
        /// </summary>
        void IMergeableLookupItems.Merge(Guid version, LookupItem[] updates, ISet<int> primaryKeys, out bool wasChanged)
        {
            Param.RequireNotNull(updates, "updates");

            wasChanged = false;

            // Starts from the previous maximum, so a partial patch keeps the highest row version
            // seen so far; the full-replacement path resets it to zero below.
            long newGreatestVersion = this.greatestRowVersion;

            // Both markers are cleared before any work, so if a cast or a duplicate key throws
            // partway, the collection is left reporting NeedsFullUpdate.
            this.greatestRowVersion = 0;
            this.tableVersion = Guid.Empty;

            var our = this.UnderlyingList;

            if (primaryKeys == null)
            {
                // complete update, so can optimise this a lot
                // partial updates no longer use a clear and merge!

                if (our.Count != 0 || updates.Length != 0)
                {
                    // When both the current list and the updates are empty, nothing is touched and
                    // wasChanged stays false; otherwise the list is replaced in incoming order and
                    // the greatest row version is recomputed from the new items alone.
                    wasChanged = true;
                    our.Clear();
                    newGreatestVersion = 0;
                    if (our.Capacity < updates.Length)
                        our.Capacity = updates.Length;

                    for (int i = 0; i < updates.Length; ++i)
                    {
                        // The cast throws InvalidCastException if an update is not of type T.
                        var update = (T)updates[i];

                        our.Add(update);

                        if (update.RowVersionAsLong > newGreatestVersion)
                            newGreatestVersion = update.RowVersionAsLong;
                    }
                }
            }
            else
            {
                // Items whose key is not in primaryKeys are dropped first, and a null key counts
                // as 0 here; for example current keys 1, 2 and 3 with primaryKeys {1, 3} remove
                // item 2 and set wasChanged.
                int removeCount = our.RemoveAll(item => !primaryKeys.Contains(item.PrimaryKey.GetValueOrDefault()));
                wasChanged = (removeCount > 0);

                if (our.Capacity < primaryKeys.Count)
                    our.Capacity = primaryKeys.Count;

                // we have a clear and merge, where the primary keys are specified, we want to remove any not in the primary keys
                // and then update with any new values - so we don't need to retrieve the entire table each time - not that we have a lot of options

                if (updates.Length != 0)
                {
                    wasChanged = true;
                    // ToDictionary throws ArgumentException if two updates share a primary key.
                    var incoming = updates.ToDictionary(item => item.PrimaryKey.GetValueOrDefault());

                    // An existing item with a matching incoming key is replaced in place, keeping
                    // its position, and its key is removed from incoming, so only new keys remain
                    // for the append loop.
                    for (int i = 0; i < our.Count; ++i)
                    {
                        var item = our[i];

                        int key = item.PrimaryKey.GetValueOrDefault();

                        if (incoming.TryGetValue(key, out var incomingItem))
                        {
                            incoming.Remove(key);
                            our[i] = (T)incomingItem;
                            if (incomingItem.RowVersionAsLong > newGreatestVersion)
                                newGreatestVersion = incomingItem.RowVersionAsLong;
                        }
                    }

                    // New keys are appended at the end without sorting; ResetNoEvents sorts the
                    // list when IsSorted is true.
                    foreach (var incomingItem in incoming.Values)
                    {
                        our.Add((T)incomingItem);

                        if (incomingItem.RowVersionAsLong > newGreatestVersion)
                            newGreatestVersion = incomingItem.RowVersionAsLong;
                    }
                }
            }

            if (wasChanged)
            {
                // The primary key index and every secondary index are rebuilt from the whole list
                // rather than patched.
                this.primaryKeyIndex.Recreate(our);
                this.RecreateIndexes();
            }

            // Markers are stored only for a full replacement or when the list size equals the key
            // set size; for example primaryKeys {1, 2, 3} ending with three items records the
            // version, while ending with two leaves NeedsFullUpdate true.
            if (primaryKeys == null || primaryKeys.Count == our.Count)
            {
                this.greatestRowVersion = newGreatestVersion;
                this.tableVersion = version;
            }
        }

        void IMergeableLookupItems.MarkAsCheckForUpdate()
        {
            // Clears only the table version; greatestRowVersion survives, so NeedsFullUpdate stays
            // false whenever a nonzero row version was recorded.
            this.tableVersion = Guid.Empty;
        }

        void IMergeableLookupItems.MarkAsNeedsFullUpdate()
        {
            this.greatestRowVersion = 0;
            this.tableVersion = Guid.Empty;
        }

        bool IMergeableLookupItems.NeedsFullUpdate
        {
            get
            {
                // True when both markers are unset, as after construction, Clear,
                // MarkAsNeedsFullUpdate or a merge that did not record versions.
                return this.greatestRowVersion == 0 && this.tableVersion == Guid.Empty;
            }
        }

        void IMergeableLookupItems.Clear()
        {
            this.greatestRowVersion = 0;
            this.tableVersion = Guid.Empty;
            // Empties the list and rebuilds every index without raising events.
            this.UnderlyingList.Clear();
            this.primaryKeyIndex.Recreate(this.UnderlyingList);
            this.RecreateIndexes();
        }

        void IMergeableLookupItems.ResetNoEvents()
        {
            this.ResetNoEvents();
        }

        Guid IMergeableLookupItems.TableVersion
        {
            get
            {
                return this.tableVersion;
            }
        }

        long IMergeableLookupItems.GreatestRowVersion
        {
            get
            {
                return this.greatestRowVersion;
            }
        }

        private int CollectionChangedListenerCount
        {
            get { return this.CollectionChanged.GetListenerCount(); }
        }

        private int PropertyChangedListenerCount
        {
            get { return this.PropertyChanged.GetListenerCount(); }
        }

        int IMergeableLookupItems.TotalListenerCount
        {
            get
            {
                // Sums the event handlers on this collection, on WithoutNull and on every
                // secondary index; weak listeners are not included.
                return this.CollectionChangedListenerCount + this.PropertyChangedListenerCount + this.itemsWithoutNull.TotalListenerCount + this.indexes.Sum(index => index.TotalListenerCount);
            }
        }

        int IMergeableLookupItems.MaxListenerCount
        {
            get
            {
                // Largest handler count on any single source; the Count check stops Max from
                // throwing on an empty index list.
                return Math.Max(Math.Max(this.CollectionChangedListenerCount, this.PropertyChangedListenerCount),
                    Math.Max(this.itemsWithoutNull.MaxListenerCount, this.indexes.Count == 0 ? 0 : this.indexes.Max(index => index.MaxListenerCount)));
            }
        }

        public LifetimeHandle AddListener(Action action)
        {
            return this.weakListeners.Add(action);
        }

        public int WeakListenerCount
        {
            get
            {
                return this.weakListeners.Count;
            }
        }

        virtual protected bool IsSorted { get { return true; } }

        private void ResetNoEvents()
        {
            // The null item's display name is refreshed too, because it is enumerated alongside
            // the real items.
            this.nullItem.ResetDefaultDisplayName();
            var list = this.UnderlyingList;
            for (int index = 0; index < list.Count; ++index)
                list[index].ResetDefaultDisplayName();

            if (this.IsSorted) // must sort before creating indexes otherwise indexes will contain old/unsorted indices
            {
                list.Sort();
                this.RecreateIndexes();
            }
        }

        private void RecreateIndex(IMaintainableIndex<T> index)
        {
            index.Recreate(this.UnderlyingList);
        }

        private void RecreateIndexes()
        {
            foreach (var index in this.indexes)
                this.RecreateIndex(index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The null item comes first, so enumerating an empty collection yields exactly one
            // item.
            yield return this.nullItem;

            var list = this.UnderlyingList;

            for (int i = 0; i < list.Count; ++i)
            {
                yield return list[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void RaiseResetEvents()
        {
            // Event-based resets are raised first and weak listeners are notified last.
            Functional.StaticCast<IMergeableLookupItems>(this).RaiseResetEventsWithoutWeakListeners();
            this.weakListeners.Notify();
        }

        void IMergeableLookupItems.RaiseResetEventsWithoutWeakListeners()
        {
            // Order is the subset, then each index, then this collection's CollectionChanged reset
            // and a PropertyChanged for all properties; weak listeners are left to the caller,
            // which can fetch them through GetWeakListeners.
            this.itemsWithoutNull.RaiseResetEvent();
            foreach (var index in this.indexes)
                index.RaiseResetEvents();

            this.OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
            this.OnPropertyChanged(ObservableLinq.AllPropertiesChangedEventArgs);
        }

        IList<Action> IMergeableLookupItems.GetWeakListeners()
        {
            return this.weakListeners.GetActions();
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // The delegate is copied before the null check, so a handler removed between the check
            // and the call cannot leave a null to invoke.
            var copy = this.PropertyChanged;

            if (copy != null)
                copy(this, args);
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            var copy = this.CollectionChanged;

            if (copy != null)
                copy(this, args);
        }

        public override string ToString()
        {
            return base.ToString() + " WithoutNull.Count = " + this.WithoutNull.Count + " MaxListenerCount = " + Functional.StaticCast<IMergeableLookupItems>(this).MaxListenerCount;
        }

        /// <summary>
        /// Maps primary keys to items, stored either as a dense array offset by the smallest key or
        /// as a dictionary; each rebuild chooses the storage by how spread out the keys are.
        /// </summary>
        private sealed class PrimaryKeyIndex
        {
            private const int MaxSizeFactor = 5;
            private T[] itemsArray;
            private int itemsArrayOffset;
            private Dictionary<int, T> itemsDictionary;

            public void Recreate(List<T> newItems)
            {
                // An empty list drops both storages, so Get returns null for every key.
                if (newItems.Count == 0)
                {
                    this.Clear();
                    return;
                }

                int minPk = int.MaxValue;
                int maxPk = int.MinValue;
                int count = newItems.Count;

                for (int i = 0; i < count; ++i)
                {
                    var pk = newItems[i].PrimaryKey.GetValueOrDefault();

                    if (pk > maxPk)
                        maxPk = pk;

                    if (pk < minPk)
                        minPk = pk;
                }

                // This is the number of slots a dense array would need; 10 items keyed 1..50 give
                // span 50, within 10*5+32 = 82, so an array is used, while keys 1..100 give span
                // 100 and a dictionary is used.
                int span = maxPk - minPk + 1;

                if (span > count * MaxSizeFactor + 32)
                {
                    this.CreateDictionary(newItems);
                    return;
                }

                this.CreateArray(newItems, minPk, span);
            }

            private void Clear()
            {
                this.itemsArray = null;
                this.itemsDictionary = null;
                this.itemsArrayOffset = 0;
            }

            private void CreateArray(List<T> newItems, int minPk, int requiredLength)
            {
                this.itemsDictionary = null;
                this.itemsArrayOffset = minPk;

                // An existing array that is long enough is cleared and reused; slots for absent
                // keys stay null, which Get reports as not found.
                if (this.itemsArray != null && requiredLength <= this.itemsArray.Length)
                {
                    System.Array.Clear(this.itemsArray, 0, this.itemsArray.Length);
                }
                else
                {
                    this.itemsArray = new T[requiredLength + 16]; // add a little extra space to try & avoid reallocations
                }

                int count = newItems.Count;

                for (int i = 0; i < count; ++i)
                {
                    var item = newItems[i];
                    this.itemsArray[item.PrimaryKey.GetValueOrDefault() - minPk] = item;
                }
            }

            private void CreateDictionary(List<T> newItems)
            {
                this.itemsArray = null;
                this.itemsArrayOffset = 0;

                if (this.itemsDictionary == null)
                {
                    this.itemsDictionary = new Dictionary<int, T>(newItems.Count);
                }
                else
                {
                    this.itemsDictionary.Clear();
                }

                int count = newItems.Count;

                for (int i = 0; i < count; ++i)
                {
                    var item = newItems[i];
                    // With duplicate keys the later item in the list overwrites the earlier one.
                    this.itemsDictionary[item.PrimaryKey.GetValueOrDefault()] = item;
                }
            }

            [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "Don't care")]
            public T Get(int key)
            {
                if (this.itemsArray != null)
                {
                    var arrayIndex = key - this.itemsArrayOffset;

                    // Casting to uint turns a key below the offset into a large value, so one
                    // comparison rejects keys that are too small or too large.
                    if ((uint)arrayIndex >= (uint)this.itemsArray.Length)
                        return default;

                    return this.itemsArray[arrayIndex];
                }
                else
                {
                    return this.GetFromDictionary(key);
                }
            }

            private T GetFromDictionary(int key)
            {
                if (this.itemsDictionary != null)
                {
                    this.itemsDictionary.TryGetValue(key, out var result);
                    return result;
                }
                else
                {
                    return default;
                }
            }
        }
    }
}
