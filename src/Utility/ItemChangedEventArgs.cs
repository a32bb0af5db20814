/*
 * Property-change event data that also carries the item whose property changed, alongside the
 * property name passed to the base class.
 */
using System.ComponentModel;

namespace Elvatra.Common.Utility
{
    public class ItemChangedEventArgs<T> : PropertyChangedEventArgs
    {
        private readonly T changedItem;

        public ItemChangedEventArgs(T changedItem, string propertyName)
            : base(propertyName)
        {
            this.changedItem = changedItem;
        }

        public T ChangedItem
        {
            get
            {
                return changedItem;
            }
        }
    }
}
