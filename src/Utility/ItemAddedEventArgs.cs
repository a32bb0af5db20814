/*
 * Event data carrying the single item that was added, fixed at construction.
 */
using System;

namespace Elvatra.Common.Utility
{
    public class ItemAddedEventArgs<T> : EventArgs
    {
        private readonly T addedItem;

        public ItemAddedEventArgs(T addedItem)
        {
            this.addedItem = addedItem;
        }

        public T AddedItem
        {
            get
            {
                return this.addedItem;
            }
        }
    }
}
