using System.Collections;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;

/// <summary>
/// An efficient set for a set of consecutive integers. It will create a BitArray with a bit for every value between
/// the minimum and maximum of the items added to the collection. So it is not going to be as efficient as a BitArray
/// where the minimum value is zero, but it should still do fairly well for fleets of up to around 50k items.
/// </summary>
internal sealed partial class DenseIntSet
    : ISet<int>
{
    private readonly int count;
    private readonly int first;
    private readonly BitArray bits;

    public DenseIntSet(int[] items)
    {
        Param.RequireNotNull(items, nameof(items));

        if (items.Length == 0)
        {
            bits = new BitArray(0);
            return;
        }

        first = items.Min();
        bits = new BitArray(checked((int)((long)items.Max() - first + 1)));
        foreach (int item in items)
        {
            if (!bits[item - first])
            {
                bits[item - first] = true;
                count++;
            }
        }
    }

    public int Count => count;

    public bool IsReadOnly => true;

    public bool Contains(int item)
    {
        long index = (long)item - first;
        return index >= 0 && index < bits.Length && bits[(int)index];
    }

    public IEnumerator<int> GetEnumerator()
    {
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i])
                yield return first + i;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool IsSubsetOf(IEnumerable<int> other) => new HashSet<int>(this).IsSubsetOf(other);

    public bool IsSupersetOf(IEnumerable<int> other) => other.All(Contains);

    public bool IsProperSubsetOf(IEnumerable<int> other) => new HashSet<int>(this).IsProperSubsetOf(other);

    public bool IsProperSupersetOf(IEnumerable<int> other) => new HashSet<int>(this).IsProperSupersetOf(other);

    public bool Overlaps(IEnumerable<int> other) => other.Any(Contains);

    public bool SetEquals(IEnumerable<int> other) => new HashSet<int>(this).SetEquals(other);

    // The set is read-only: every change throws.
    public bool Add(int item) => throw new NotSupportedException();

    void ICollection<int>.Add(int item) => throw new NotSupportedException();

    public bool Remove(int item) => throw new NotSupportedException();

    public void Clear() => throw new NotSupportedException();

    public void ExceptWith(IEnumerable<int> other) => throw new NotSupportedException();

    public void IntersectWith(IEnumerable<int> other) => throw new NotSupportedException();

    public void SymmetricExceptWith(IEnumerable<int> other) => throw new NotSupportedException();

    public void UnionWith(IEnumerable<int> other) => throw new NotSupportedException();

    public void CopyTo(int[] array, int arrayIndex)
    {
        Param.RequireNotNull(array, nameof(array));

        // Copies in enumeration order; the array must have room for Count items from arrayIndex
        // onward.
        foreach(var i in this)
            array[arrayIndex++] = i;
    }
}
