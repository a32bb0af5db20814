/*
 * Presents the owner's items as a read-only list whose backing List<T> the owner changes directly
 * through the NoEvents methods or UnderlyingList, so those changes raise no per-item
 * notifications. After changing the list, the owner calls RaiseResetEvent, which sends Count and
 * indexer property changes and then a collection reset. The listener counts let the owner report
 * how many handlers are attached to this view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Elvatra.Common.Lookups
{
    internal sealed class LookupItemSubset<T> : ReadOnlyCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        public LookupItemSubset()
            : base(new List<T>())
        {
            // empty
        }

        internal void AddNoEvents(T item)
        {
            this.Items.Add(item);
        }

        internal void ClearNoEvents()
        {
            this.Items.Clear();
        }

        /// <summary>
        /// The cast holds because the constructor always passes a List&lt;T&gt; to the base.
        /// </summary>
        internal List<T> UnderlyingList { get { return (List<T>)this.Items; } }

        internal void TrimExcess()
        {
            this.UnderlyingList.TrimExcess();
        }

        internal void RaiseResetEvent()
        {
            var propertyChangedHandlers = this.PropertyChanged;

            if (propertyChangedHandlers != null)
            {
                propertyChangedHandlers(this, Utility.ObservableLinq.CountPropertyChangedEventArgs);
                propertyChangedHandlers(this, Utility.ObservableLinq.ItemPropertyChangedEventArgs);
            }

            var handlers = this.CollectionChanged;
            if (handlers != null)
                handlers(this, Utility.ObservableLinq.CollectionResetEventArgs);
        }

        private int CollectionChangedListenerCount
        {
            get { return this.CollectionChanged.GetListenerCount(); }
        }

        private int PropertyChangedListenerCount
        {
            get { return this.PropertyChanged.GetListenerCount(); }
        }

        internal int TotalListenerCount
        {
            get
            {
                // Sums handlers on both events, whereas MaxListenerCount takes the larger of the
                // two.
                return this.CollectionChangedListenerCount + this.PropertyChangedListenerCount;
            }
        }

        internal int MaxListenerCount
        {
            get
            {
                return Math.Max(this.CollectionChangedListenerCount, this.PropertyChangedListenerCount);
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return "LookupItemSubset<" + typeof(T) + "> Count = " + this.Count;
        }
    }
}
