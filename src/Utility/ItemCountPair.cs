/*
 * Immutable pair of an item and its count, as enumerated from HashBag. Equality requires equal
 * counts and items equal under object.Equals, not under a bag's custom comparer. The hash code
 * combines both fields to match.
 */
using System;
using System.Globalization;

namespace Elvatra.Common.Utility
{
    public readonly struct ItemCountPair<T> : IEquatable<ItemCountPair<T>>
    {
        private readonly T item;
        private readonly int count;

        public ItemCountPair(T item, int count)
        {
            this.item = item;
            this.count = count;
        }

        public T Item
        {
            get
            {
                return item;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is ItemCountPair<T> itemCountPair)
            {
                return Equals(itemCountPair);
            }

            return false;
        }

        public bool Equals(ItemCountPair<T> other)
        {
            return object.Equals(item, other.item) && count == other.count;
        }

        public static bool operator ==(ItemCountPair<T> x, ItemCountPair<T> y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(ItemCountPair<T> x, ItemCountPair<T> y)
        {
            return !x.Equals(y);
        }

        public override int GetHashCode()
        {
            return HashCodeUtility.CombineHashCodes(item, count);
        }

        public override string ToString()
        {
            // Formats as count, a multiplication sign and the item, such as 3 × apple; the count
            // ignores the current culture.
            return count.ToString(CultureInfo.InvariantCulture) + " × " + item;
        }
    }
}
