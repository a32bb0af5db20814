using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvatra.Common.Utility
{
    public static class BagExtensions
    {
        /// <summary>
        /// Creates a HashBag from an IEnumerable.
        /// </summary>
        /// <typeparam name="T">The type of the elements</typeparam>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <returns>The new HashBag.</returns>
        public static IBag<T> ToBag<T>(this IEnumerable<T> items)
        {
            // A null comparer is passed on to HashBag, which then decides which equality to use.
            return items.ToBag((IEqualityComparer<T>)null);
        }

        /// <summary>
        /// Creates a HashBag from an IEnumerable with a custom comparer.
        /// </summary>
        /// <typeparam name="T">The type of the elements</typeparam>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <returns>The new HashBag.</returns>
        public static IBag<T> ToBag<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer)
        {
            return new HashBag<T>(items, comparer);
        }

        /// <summary>
        /// Creates a HashBag based on ItemCountPairs from an IEnumerable.
        /// </summary>
        /// <typeparam name="T">The type of items</typeparam>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <returns>The new HashBag.</returns>
        public static IBag<T> ToBag<T>(this IEnumerable<ItemCountPair<T>> items)
        {
            // The cast picks the comparer overload for ItemCountPair sequences rather than the
            // element overload.
            return items.ToBag((IEqualityComparer<T>)null);
        }

        /// <summary>
        /// Creates a HashBag based on ItemCountPairs from an IEnumerable with a custom comparer.
        /// </summary>
        /// <typeparam name="T">The type of items</typeparam>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <returns>The new HashBag.</returns>
        public static IBag<T> ToBag<T>(this IEnumerable<ItemCountPair<T>> items, IEqualityComparer<T> comparer)
        {
            return new HashBag<T>(items, comparer);
        }

        /// <summary>
        /// Creates a HashBag from an IEnumerable according to a selector function.
        /// </summary>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>The new HashBag.</returns>
        public static IBag<TKey> ToBag<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector)
        {
            return items.ToBag(selector, (IEqualityComparer<TKey>)null);
        }

        /// <summary>
        /// Creates a HashBag from an IEnumerable according to a selector function with a custom comparer.
        /// </summary>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>The new HashBag.</returns>
        public static IBag<TKey> ToBag<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector, IEqualityComparer<TKey> comparer)
        {
            // Each selected key counts once, so a source that yields the same key three times
            // gives that key a count of three.
            return items.Select(selector).ToBag(comparer);
        }

        /// <summary>
        /// Creates a HashBag from an IEnumerable according to a selector function.
        /// </summary>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <param name="countSelector">A transform function to get the count value from each element.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>The new HashBag.</returns>
        public static IBag<TKey> ToBag<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector, Func<TSource, int> countSelector)
        {
            return items.ToBag(selector, countSelector, (IEqualityComparer<TKey>)null);
        }

        /// <summary>
        /// Creates a HashBag from an IEnumerable according to a selector function.
        /// </summary>
        /// <param name="items">An IEnumerable to create a HashBag from.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <param name="countSelector">A transform function to get the count value from each element.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>The new HashBag.</returns>
        public static IBag<TKey> ToBag<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector, Func<TSource, int> countSelector, IEqualityComparer<TKey> comparer)
        {
            Param.RequireNotNull(items, "items");
            Param.RequireNotNull(selector, "selector");
            Param.RequireNotNull(countSelector, "countSelector");

            // Unlike the overloads above, counts come from countSelector rather than from repeats,
            // so each element adds its own weight to its key.
            var bag = new HashBag<TKey>(comparer);
            // The sequence is walked once and each element goes through selector and countSelector
            // in turn, so both see elements in source order.
            foreach (var item in items)
                bag.Add(selector(item), countSelector(item));
            return bag;
        }

        /// <summary>
        /// Returns a list of items from an IEnumerable that contain duplicates.
        /// </summary>
        /// <typeparam name="T">The type of items</typeparam>
        /// <param name="items">An IEnumerable to enumerate.</param>
        /// <returns>A list of duplicated items.</returns>
        public static IList<T> GetDuplicates<T>(this IEnumerable<T> items)
        {
            return items.GetDuplicates(null);
        }

        /// <summary>
        /// Returns a list of items from an IEnumerable that contain duplicates with a custom comparer.
        /// </summary>
        /// <typeparam name="T">The type of items</typeparam>
        /// <param name="items">An IEnumerable to enumerate.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <returns>A list of duplicated items.</returns>
        public static IList<T> GetDuplicates<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer)
        {
            // The identity selector means the elements themselves are counted, so this shares the
            // filtering rules of the selector overload.
            return GetDuplicates<T, T>(items, o => o, comparer);
        }

        /// <summary>
        /// Returns a list of items from an IEnumerable according to a selector function that contain duplicates.
        /// </summary>
        /// <param name="items">An IEnumerable to enumerate.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>A list of duplicated items.</returns>
        public static IList<TKey> GetDuplicates<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector)
        {
            return items.GetDuplicates(selector, null);
        }

        /// <summary>
        /// Returns a list of items from an IEnumerable according to a selector function that contain duplicates with a custom comparer.
        /// </summary>
        /// <param name="items">An IEnumerable to enumerate.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <param name="comparer">The comparer to be used when determining equality of items.</param>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of the value returned by selector.</typeparam>
        /// <returns>A list of duplicated items.</returns>
        public static IList<TKey> GetDuplicates<TSource, TKey>(this IEnumerable<TSource> items, Func<TSource, TKey> selector, IEqualityComparer<TKey> comparer)
        {
            Param.RequireNotNull(items, "items");

            // Null sources and null keys are dropped before counting, so a null never appears in
            // the result even if it occurs many times. Each key occurs once in the list however
            // often it repeats: for "a","b","a","a" the bag holds a=3 and b=1, and the result is
            // just "a". Here selector is not checked for null the way items is.
            return items.Where(o => o != null).Select(selector).Where(o => o != null).ToBag(comparer).Where(o => o.Count > 1).Select(o => o.Item).ToList();
        }
    }
}
