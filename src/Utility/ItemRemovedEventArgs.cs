/*
 * Event data carrying the single item that was removed, fixed at construction.
 */
using System;

namespace Elvatra.Common.Utility
{
    public class ItemRemovedEventArgs<T> : EventArgs
    {
        private readonly T removedItem;

        public ItemRemovedEventArgs(T removedItem)
        {
            this.removedItem = removedItem;
        }

        public T RemovedItem
        {
            get
            {
                return removedItem;
            }
        }
    }
}
