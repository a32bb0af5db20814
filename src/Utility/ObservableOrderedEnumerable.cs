/*
 * Ordered variant of ObservableEnumerable. It accepts only an IOrderedEnumerable, so the inner
 * sequence can be handed back typed as ordered. CreateOrderedEnumerable, which ThenBy and
 * ThenByDescending call, wraps the extended ordering in a new instance of this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvatra.Common.Utility
{
    public class ObservableOrderedEnumerable<T> : ObservableEnumerable<T>, IOrderedEnumerable<T>
    {
        public ObservableOrderedEnumerable(IOrderedEnumerable<T> innerEnumerable) : base(innerEnumerable)
        {
        }

        public IOrderedEnumerable<T> CreateOrderedEnumerable<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer,
            bool descending)
        {
            return new ObservableOrderedEnumerable<T>(
                this.InnerEnumerable.CreateOrderedEnumerable(keySelector, comparer, descending));
        }

        public new IOrderedEnumerable<T> InnerEnumerable
        {
            get { return (IOrderedEnumerable<T>) base.InnerEnumerable; }
        }

        public new IOrderedEnumerable<T> Optimize()
        {
            return (IOrderedEnumerable<T>) base.Optimize();
        }
    }
}
