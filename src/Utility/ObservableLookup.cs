/*
 * Keeps a grouped view of a list in step with the list in both directions. Changes to the source,
 * when it raises INotifyCollectionChanged, are applied to the per-key groups, and edits made
 * directly to a group are written back to the source. Groups live in a dictionary built with the
 * caller's comparer, with a separate group for the null key, and each group's CollectionChanged
 * goes to group_CollectionChanged. Every handler and the initial build run through
 * PreventRentrancy, so the writes one side makes to the other do not echo back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.ObjectModel;

namespace Elvatra.Common.Utility
{
    public class ObservableLookup<TKey, TElement> : ILookup<TKey, TElement>
    {
        private readonly IList<TElement> source;
        private readonly Func<TElement, TKey> keySelector;
        private readonly IEqualityComparer<TKey> comparer;
        /// <summary>
        /// Dictionary keys cannot be null, so items whose key is null are kept in this separate
        /// group.
        /// </summary>
        private readonly ResettableCollection<TElement> elementsForNullKey;
        /// <summary>
        /// Groups are created on demand by GetGroup and never removed; a group left empty stays
        /// here but is hidden by Contains and by the enumerator.
        /// </summary>
        private readonly Dictionary<TKey, ResettableCollection<TElement>> groupings;
        /// <summary>
        /// Set while any handler or rebuild is running; see PreventRentrancy.
        /// </summary>
        private bool isInEventHandler = false;

        public ObservableLookup(IList<TElement> source, Func<TElement, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            Param.RequireNotNull(source);
            Param.RequireNotNull(keySelector);
            Param.RequireNotNull(comparer);

            this.source = source;
            this.keySelector = keySelector;
            this.comparer = comparer;
            this.elementsForNullKey = new ResettableCollection<TElement>();
            this.groupings = new Dictionary<TKey, ResettableCollection<TElement>>(comparer);

            if (source is INotifyCollectionChanged notifyCollectionChanged)
                notifyCollectionChanged.CollectionChanged += source_CollectionChanged;

            // The null-key group exists from the start, so it is wired here; other groups are
            // wired when GetGroup creates them.
            this.elementsForNullKey.CollectionChanged += group_CollectionChanged;

            // The initial fill runs under the guard, so filling the groups does not trigger
            // group_CollectionChanged and add the same items to source a second time.
            this.PreventRentrancy(() => this.RegenerateGroupings());
        }

        /// <summary>
        /// Rebuilds every group from a fresh ToLookup over the whole source. Groups for keys still
        /// present are reset to their members in source order. Groups whose key no longer occurs
        /// are cleared rather than removed, so any caller holding a group object still holds the
        /// live one.
        /// </summary>
        private void RegenerateGroupings()
        {
            var source = this.source.ToLookup(this.keySelector, this.comparer);

            foreach (var grouping in source)
            {
                this.GetGroup(grouping.Key).Reset(grouping);
            }

            // Iterating this visits only non-empty groups; indexing the fresh lookup with a
            // missing key gives an empty sequence, which marks that group for clearing.
            foreach (var grouping in this)
            {
                if (!source[grouping.Key].Any())
                {
                    this.GetGroup(grouping.Key).Clear();
                }
            }
        }

        private void source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.PreventRentrancy(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // The fast path applies only to items appended at the end, which is also
                        // where they fall in each group's source order. With 3 items and 2 added,
                        // Count is 5, so the start index must be 3. An insertion elsewhere, or an
                        // Add without item details, rebuilds everything.
                        if (e.NewItems != null && e.NewStartingIndex == this.source.Count - e.NewItems.Count)
                        {
                            foreach (TElement item in e.NewItems)
                            {
                                var key = this.keySelector(item);
                                GetGroup(key).Add(item);
                            }
                            break;
                        }
                        this.RegenerateGroupings();
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Each removed item is taken out of the group for its key; removal does
                        // not depend on position, so no rebuild is needed. A Remove without item
                        // details changes nothing here.
                        if (e.OldItems != null)
                            foreach (TElement item in e.OldItems)
                            {
                                var key = this.keySelector(item);
                                GetGroup(key).Remove(item);
                            }
                        break;

                    // Replace, Move and Reset can change order or membership in ways the event
                    // does not spell out per group, so the groups are rebuilt.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Move:
                    case NotifyCollectionChangedAction.Reset:
                        this.RegenerateGroupings();
                        break;

                    default:
                        throw new NotSupportedException();
                }
            });
        }

        public bool Contains(TKey key)
        {
            ResettableCollection<TElement> group;

            // A group that exists but is empty counts as absent, matching the enumerator. For a
            // value-type TKey this null test is always false.
            if (key == null)
            {
                group = this.elementsForNullKey;
            }
            else
            {
                if (!this.groupings.TryGetValue(key, out group))
                    return false;
            }

            return group.Count > 0;
        }

        public int Count
        {
            // Counts the non-empty groups by enumerating this lookup. Keys a and b with items plus
            // an emptied key c give 2.
            get { return this.Count(); }
        }

        /// <summary>
        /// Creates and wires an empty group for an unseen key, which lets the indexer hand out a
        /// group to add to before any item has that key.
        /// </summary>
        private ResettableCollection<TElement> GetGroup(TKey key)
        {
            if (key == null)
                return this.elementsForNullKey;

            ResettableCollection<TElement> group;

            if (!this.groupings.TryGetValue(key, out group))
            {
                group = new ResettableCollection<TElement>();
                group.CollectionChanged += this.group_CollectionChanged;
                this.groupings.Add(key, group);
            }

            return group;
        }

        /// <summary>
        /// Writes edits made directly to a group back to source. Edits the lookup makes itself
        /// while handling a source change are skipped by the guard.
        /// </summary>
        private void group_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.PreventRentrancy(() =>
            {
                // Every new item must map to the group it was put in, for every action including
                // Replace; otherwise source and groups would disagree.
                if (e.NewItems != null)
                {
                    foreach (TElement item in e.NewItems)
                    {
                        if (this.GetGroup(this.keySelector(item)) != sender)
                            throw new InvalidOperationException("Item added to a group that it should not belong to");
                    }
                }

                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Appending keeps the group in source order because the items are also
                        // appended to source: a group of 2 given 1 new item must report start
                        // index 2.
                        if (e.NewStartingIndex != ((IList)sender).Count - e.NewItems.Count)
                            throw new InvalidOperationException("Items must be added to the end of a group");

                        foreach (TElement item in e.NewItems)
                        {
                            this.source.Add(item);
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Each item is removed from source by equality, wherever it sits there.
                        foreach (TElement item in e.OldItems)
                        {
                            this.source.Remove(item);
                        }
                        break;

                    case NotifyCollectionChangedAction.Replace:
                        // OldItems and NewItems are paired by position, and each old item is found
                        // in source and overwritten in place, so the new item keeps its place in
                        // source order.
                        for (int i = 0; i < e.OldItems.Count; ++i)
                        {
                            this.source[this.source.IndexOf((TElement)e.OldItems[i])] = (TElement)e.NewItems[i];
                        }
                        break;

                    case NotifyCollectionChangedAction.Reset:
                        // Only a clear is accepted. The cleared group is already empty, so after
                        // collecting the members of all groups into a set, every source item
                        // missing from that set is removed.
                        if (((IList)sender).Count == 0)
                        {
                            var allItems = this.SelectMany(g => g).ToSet();
                            this.source.RemoveAll(item => !allItems.Contains(item));
                        }
                        else
                            throw new InvalidOperationException();
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            });
        }

        private void PreventRentrancy(Action action)
        {
            Param.RequireNotNull(action);

            if (this.isInEventHandler)
                return;

            this.isInEventHandler = true;
            try { action(); }
            finally { this.isInEventHandler = false; }
        }

        /// <summary>
        /// Returns the live group, creating an empty one for an unseen key; adding to it writes
        /// through to source.
        /// </summary>
        public ObservableCollection<TElement> this[TKey key]
        {
            get { return GetGroup(key); }
        }

        IEnumerable<TElement> ILookup<TKey, TElement>.this[TKey key]
        {
            get { return GetGroup(key); }
        }

        /// <summary>
        /// The null-key group comes first, with default as its Key, then the dictionary groups in
        /// dictionary order; empty groups are skipped.
        /// </summary>
        public IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
        {
            if (this.elementsForNullKey.Count > 0)
                yield return new Grouping(default, this.elementsForNullKey);

            foreach (var pair in this.groupings)
            {
                if (pair.Value.Count > 0)
                    yield return new Grouping(pair.Key, pair.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Wraps a live group without copying, so enumerating a Grouping shows that group's current
        /// contents.
        /// </summary>
        class Grouping : IGrouping<TKey, TElement>
        {
            private readonly TKey key;
            private readonly IList<TElement> elements;

            public Grouping(TKey key, IList<TElement> elements)
            {
                this.key = key;
                this.elements = elements;
            }
            public TKey Key { get { return this.key; } }

            public IEnumerator<TElement> GetEnumerator()
            {
                return this.elements.GetEnumerator();
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }
    }
}
