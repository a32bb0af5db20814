using System.Collections.ObjectModel;

namespace Elvatra.Common.Utility;

/// <summary>
///   Provides pure utility methods to work with <see cref="IEnumerable{T}"/>
///   and its subclasses.
/// </summary>
public static class EnumerableExtensions
{
   /// <summary>
   ///   Creates an enumerable only containing given instance of <typeparamref name="T"/> as its data source.
   /// </summary>
   /// <typeparam name="T">Type of items to store in enumerable.</typeparam>
   /// <param name="item">Item to place in new enumerable.</param>
   /// <returns>Enumerable containing only <paramref name="item"/>.</returns>
   public static IEnumerable<T> One<T>(T item)
   {
      // Returns a new one-element array on each call.
      return new[] { item };
   }

   /// <summary>
   ///   Provides a syntactical sugar to skip explicit comparer instantiation.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="items">Immutable enumerable.</param>
   /// <returns>Set based on <see cref="EqualityComparer{T}.Default"/>.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> is null.
   /// </exception>
   public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => items.ToSet(EqualityComparer<T>.Default);

   /// <summary>
   ///   Creates <see cref="HashSet{T}"/> out of given enumerable.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="items">Immutable enumerable.</param>
   /// <param name="comparer">Comparer to track uniqueness desired behavior.</param>
   /// <returns>Set based on <paramref name="items"/>.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> is null.
   /// </exception>
   public static HashSet<T> ToSet<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer) => new(items, comparer);

   /// <summary>
   ///   Creates <see cref="ObservableCollection{T}"/> out of given enumerable.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="items">Enumerable of items.</param>
   /// <returns>Observable collection.</returns>
   public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> items)
   {
      Param.RequireNotNull(items, nameof(items));

      return new ObservableCollection<T>(items);
   }

   /// <summary>
   ///   Concatenates given enumerables into a single enumerable.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="items">Enumerables to concatenate.</param>
   /// <returns>Items of all given enumerables in order.</returns>
   public static IEnumerable<T> Concat<T>(params IEnumerable<T>[] items)
   {
      // Lazy: each input is enumerated only when reached. A null array or a null element throws
      // when enumerated.
      return items.SelectMany(i => i);
   }

   /// <summary>
   ///   Searches for item with maximum <typeparamref name="TKey"/>.
   /// </summary>
   /// <typeparam name="TItem">Type of underlying items.</typeparam>
   /// <typeparam name="TKey">Type of key.</typeparam>
   /// <param name="items">Items to search from.</param>
   /// <param name="keySelector">Selector to extract key out of underlying item.</param>
   /// <returns>Item having the maximum key.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> or <paramref name="keySelector"/> is null.
   /// </exception>
   public static TItem? MaxOrDefaultBy<TItem, TKey>(this IEnumerable<TItem> items, Func<TItem, TKey> keySelector)
   {
      return items.MaxOrDefaultBy(keySelector, Comparer<TKey>.Default);
   }

   /// <summary>
   ///   Searches for item with maximum <typeparamref name="TKey"/>.
   /// </summary>
   /// <typeparam name="TItem">Type of underlying items.</typeparam>
   /// <typeparam name="TKey">Type of key.</typeparam>
   /// <param name="items">Items to search from.</param>
   /// <param name="keySelector">Selector to extract key out of underlying item.</param>
   /// <param name="comparer">Comparer to use for sorting keys.</param>
   /// <returns>Item having the maximum key.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> or <paramref name="keySelector"/> is null.
   /// </exception>
   public static TItem? MaxOrDefaultBy<TItem, TKey>(this IEnumerable<TItem> items, Func<TItem, TKey> keySelector, IComparer<TKey> comparer)
   {
      // Returns default for an empty sequence, so for value types an empty input gives the same
      // result as an item of zero. On ties the first item with the maximum key is kept, since only
      // a strictly greater key replaces it.
      Param.RequireNotNull(items, nameof(items));
      Param.RequireNotNull(keySelector, nameof(keySelector));

      // A null comparer falls back to the default comparer.
      if (comparer is null) comparer = Comparer<TKey>.Default;

      using (var enumerator = items.GetEnumerator())
      {
         if (!enumerator.MoveNext())
         {
            return default;
         }

         var maximum = enumerator.Current;
         var maximumKey = keySelector(maximum);
         while (enumerator.MoveNext())
         {
            var current = enumerator.Current;
            var currentKey = keySelector(current);
            if (comparer.Compare(currentKey, maximumKey) > 0)
            {
               maximum = current;
               maximumKey = currentKey;
            }
         }

         return maximum;
      }
   }

   /// <summary>
   ///   Searches for item with minimum <typeparamref name="TKey"/>.
   /// </summary>
   /// <typeparam name="TItem">Type of underlying items.</typeparam>
   /// <typeparam name="TKey">Type of key.</typeparam>
   /// <param name="items">Items to search from.</param>
   /// <param name="keySelector">Selector to extract key out of underlying item.</param>
   /// <returns>Item having the minimum key.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> or <paramref name="keySelector"/> is null.
   /// </exception>
   public static TItem? MinOrDefaultBy<TItem, TKey>(this IEnumerable<TItem> items, Func<TItem, TKey> keySelector)
   {
      // Passing null selects Comparer<TKey>.Default in the overload below.
      return items.MinOrDefaultBy(keySelector, null);
   }

   /// <summary>
   ///   Searches for item with minimum <typeparamref name="TKey"/>.
   /// </summary>
   /// <typeparam name="TItem">Type of underlying items.</typeparam>
   /// <typeparam name="TKey">Type of key.</typeparam>
   /// <param name="items">Items to search from.</param>
   /// <param name="keySelector">Selector to extract key out of underlying item.</param>
   /// <param name="comparer">Comparer to use for sorting keys.</param>
   /// <returns>Item having the minimum key.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> or <paramref name="keySelector"/> is null.
   /// </exception>
   public static TItem? MinOrDefaultBy<TItem, TKey>(this IEnumerable<TItem> items, Func<TItem, TKey> keySelector, IComparer<TKey> comparer)
   {
      // Empty gives default. On ties the first item with the minimum key is kept; for keys 3, 1, 1
      // the item at index 1 is returned.
      Param.RequireNotNull(items, nameof(items));
      Param.RequireNotNull(keySelector, nameof(keySelector));

      if (comparer is null) comparer = Comparer<TKey>.Default;

      using (var enumerator = items.GetEnumerator())
      {
         if (!enumerator.MoveNext())
         {
            return default;
         }

         var minimum = enumerator.Current;
         var minimumKey = keySelector(minimum);
         while (enumerator.MoveNext())
         {
            var current = enumerator.Current;
            var currentKey = keySelector(current);
            if (comparer.Compare(currentKey, minimumKey) < 0)
            {
               minimum = current;
               minimumKey = currentKey;
            }
         }

         return minimum;
      }
   }

   /// <summary>
   ///   Returns elements from sequence until <paramref name="predicate"/> returns true.
   ///   The element for which the predicate returned true is included.
   /// </summary>
   /// <typeparam name="TItems">Type of underlying items.</typeparam>
   /// <param name="items">Items to pick until predicate returns true.</param>
   /// <param name="predicate">Predicate that ends the sequence after the first element it returns true for.</param>
   /// <returns>Elements up to and including the first element matching <paramref name="predicate"/>.</returns>
   public static IEnumerable<TItems> TakeUntil<TItems>(this IEnumerable<TItems> items, Func<TItems, bool> predicate)
   {
      // Arguments are checked eagerly here, while iteration is deferred to the iterator, so bad
      // arguments fail at the call and not at the first MoveNext.
      Param.RequireNotNull(items, nameof(items));
      Param.RequireNotNull(predicate, nameof(predicate));

      return TakeUntilIterator(items, predicate);
   }

   private static IEnumerable<TItem> TakeUntilIterator<TItem>(this IEnumerable<TItem> items, Func<TItem, bool> predicate)
   {
      foreach (var item in items)
      {
         // The item is yielded before the test, so the matching item is included. For 1, 5, 2 with
         // x > 3 the result is 1, 5.
         yield return item;

         if (predicate(item))
         {
            break;
         }
      }
   }

   /// <summary>
   ///   Adds <paramref name="items"/> to given <paramref name="collection"/>.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="collection">Collection to add items to.</param>
   /// <param name="items">Items to add.</param>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="collection"/> or <paramref name="items"/> is null.
   /// </exception>
   public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
   {
      Param.RequireNotNull(collection, nameof(collection));
      Param.RequireNotNull(items, nameof(items));

      // Using List.AddRange lets the list grow once when the count is known.
      if (collection is List<T> list)
      {
         list.AddRange(items);
         return;
      }

      foreach (var item in items)
      {
         collection.Add(item);
      }
   }

   /// <summary>
   ///   Removes all items from collection that matches the given predicate.
   /// </summary>
   /// <typeparam name="T">Type of underlying items.</typeparam>
   /// <param name="collection">Collection to remove items from.</param>
   /// <param name="match">Condition.</param>
   /// <returns>Number of items removed.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="collection"/> or <paramref name="match"/> is null.
   /// </exception>
   public static int RemoveAll<T>(this ICollection<T> collection, Func<T, bool> match)
   {
      Param.RequireNotNull(collection, nameof(collection));
      Param.RequireNotNull(match, nameof(match));

      // Matches are copied to a list first, because removing while enumerating the collection
      // would invalidate the enumerator. Remove removes one equal item each time, so duplicates
      // are each removed once per match.
      var itemsToRemove = collection.Where(match).ToList();
      foreach (var item in itemsToRemove)
      {
         collection.Remove(item);
      }

      return itemsToRemove.Count;
   }

   /// <summary>
   ///   Batches items so that they can be handled in batches in given size.
   /// </summary>
   /// <typeparam name="TItems">Type of items to batch.</typeparam>
   /// <param name="items">Items to batch.</param>
   /// <param name="batchSize">Batch size. Can't be zero or a negative value.</param>
   /// <returns>Batched items.</returns>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="items"/> is null.
   /// </exception>
   /// <exception cref="ArgumentOutOfRangeException">
   ///   <paramref name="batchSize"/> is zero or a negative value.
   /// </exception>
   public static IEnumerable<IEnumerable<TItems>> Batch<TItems>(this IEnumerable<TItems> items, int batchSize)
   {
      Param.RequireNotNull(items, nameof(items));
      Param.RequireGreaterThanZero(batchSize, nameof(batchSize));

      // Arguments are checked eagerly, while batching is deferred.
      return items.BatchIterator(batchSize);
   }

   private static IEnumerable<IEnumerable<TItems>> BatchIterator<TItems>(this IEnumerable<TItems> items, int batchSize)
   {
      TItems[]? batch = null;
      var count = 0;

      foreach (var item in items)
      {
         // Each full batch is a new array, so callers that keep earlier batches don't see them
         // overwritten. For 5 items with size 2 the result is [a,b], [c,d], [e].
         batch ??= new TItems[batchSize];

         batch[count] = item;
         count++;

         if (count == batchSize)
         {
            yield return batch;

            batch = null;
            count = 0;
         }
      }

      // batch is only non-null when a partial batch is left, so an empty input or an exact
      // multiple yields no trailing empty batch.
      if (batch != null)
      {
         // Partial last batch
         var last = new TItems[count];

         // The last batch is trimmed to its real length so that the unused default slots aren't
         // exposed.
         Array.Copy(batch, last, count);
         yield return last;
      }
   }
}
