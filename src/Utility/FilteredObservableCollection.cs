/*
 * Keeps a live filtered view of a source ObservableCollection and writes edits made to the view
 * back to the source. A source change triggers Reset, which rebuilds the view by filtering the
 * source with the predicate and raises a reset notification. The view's own insert, remove,
 * replace and clear make the same change to the source while isChanging is set, so the source's
 * own notification doesn't rebuild the view. Replacing the predicate or the source also resets,
 * and moving items throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Elvatra.Common.Utility
{
    public class FilteredObservableCollection<T> : ObservableCollection<T>
    {
        private Func<T, bool> predicate;
        private ObservableCollection<T> source;
        /// <summary>
        /// Handle from the weak listener on the current source; it is disposed when the source is
        /// replaced.
        /// </summary>
        private LifetimeHandle weakCollectionChangedLifetimeHandle;

        /// <summary>
        /// Set while this view edits the source, so source_CollectionChanged skips the Reset that
        /// its own edit would cause.
        /// </summary>
        private bool isChanging;

        public FilteredObservableCollection(ObservableCollection<T> source, Func<T, bool> predicate)
        {
            Param.RequireNotNull(source, nameof(source));
            Param.RequireNotNull(predicate, nameof(predicate));

            // Assigned before Source, because the Source setter calls Reset, which filters with
            // predicate.
            this.predicate = predicate;
            Source = source;
        }

        public Func<T, bool> Predicate
        {
            get => predicate;

            set
            {
                Param.RequireNotNull(value, nameof(value));

                // Only a predicate unequal to the current one rebuilds the view.
                if (predicate != value)
                {
                    predicate = value;
                    Reset();
                }
            }
        }

        public ObservableCollection<T> Source
        {
            get => source;

            set
            {
                Param.RequireNotNull(value, nameof(value));

                if (source != value)
                {
                    // The listener on the old source is dropped before attaching to the new one.
                    weakCollectionChangedLifetimeHandle?.Dispose();

                    source = value;
                    weakCollectionChangedLifetimeHandle = WeakCollectionChangedListener.Attach(source, source_CollectionChanged);

                    Reset();
                }
            }
        }

        private void source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!isChanging)
            {
                Reset();
            }
        }

        public void Reset()
        {
            // Writes to Items directly, which bypasses the overridden InsertItem and ClearItems,
            // so nothing is pushed back to the source.
            Items.Clear();
            Items.AddRange(source.Where(predicate));

            OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
            OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
            OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
        }

        private void ThrowIfDoesNotMatchPredicate(T item)
        {
            if (!predicate.Invoke(item))
            {
                throw new ArgumentException("item does not match predicate");
            }
        }

        protected override void ClearItems()
        {
            try
            {
                isChanging = true;

                // Iterates a snapshot, because Items is modified in the loop. Each removal takes
                // the first equal item out of the source, and source items that fail the predicate
                // stay.
                foreach (T item in this.Items.ToList())
                {
                    Items.Remove(item);
                    source.Remove(item);
                }

                OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
                OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
                OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
            }
            finally
            {
                isChanging = false;
            }
        }

        protected override void InsertItem(int index, T item)
        {
            // Items the predicate rejects are refused before any change, since they would vanish
            // at the next Reset.
            ThrowIfDoesNotMatchPredicate(item);

            try
            {
                isChanging = true;

                // Appending to the view appends to the source. Otherwise the new item goes just
                // before the view's current item at that index: inserting at view index 1 when
                // that item sits at source index 4 puts the new item at source index 4.
                if (index == Count)
                {
                    Items.Add(item);
                    source.Add(item);
                }
                else
                {
                    // Read before Items.Insert shifts the item to index + 1.
                    T oldItem = this[index];

                    Items.Insert(index, item);
                    int sourceIndex = source.IndexOf(oldItem);
                    source.Insert(sourceIndex, item);
                }

                OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
                OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
                OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
            }
            finally
            {
                isChanging = false;
            }
        }

        protected override void RemoveItem(int index)
        {
            try
            {
                isChanging = true;

                T oldItem = this[index];
                Items.RemoveAt(index);
                // The first source item equal to the removed one is taken out.
                if (!source.Remove(oldItem))
                {
                    throw new InvalidOperationException("Could not remove item from source");
                }

                OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
                OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
                OnCollectionChanged(NotifyCollectionChangedAction.Remove, oldItem, index);
            }
            finally
            {
                isChanging = false;
            }
        }

        protected override void SetItem(int index, T item)
        {
            ThrowIfDoesNotMatchPredicate(item);

            try
            {
                isChanging = true;

                T oldItem = this[index];
                Items[index] = item;
                // The first source item equal to the old one is replaced in place, so its position
                // in the source is kept.
                int sourceIndex = source.IndexOf(oldItem);
                if (sourceIndex == -1)
                {
                    throw new InvalidOperationException("Could find item in source");
                }
                source[sourceIndex] = item;

                // A replace leaves Count unchanged, so only the indexer property change is raised.
                OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
                OnCollectionChanged(NotifyCollectionChangedAction.Replace, oldItem, item, index);
            }
            finally
            {
                isChanging = false;
            }
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item, int index)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object oldItem, object newItem, int index)
        {
            // NotifyCollectionChangedEventArgs takes the new item before the old one, the reverse
            // of this helper's parameter order.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem, index));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            throw new NotSupportedException("index");
        }
    }
}
