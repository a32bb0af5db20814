/*
 * Multiset contract: a collection of item-count pairs, with an indexer, count-based add and
 * remove, and a total count.
 */
namespace Elvatra.Common.Utility;

using System.Collections.Generic;

public interface IBag<T> : ICollection<ItemCountPair<T>>
{
  int this[T item] { get; set; }

  void Add(T item);

  void Add(T item, int count);

  bool Remove(T item);

  bool Remove(T item, int count);

  int TotalCount { get; }
}
