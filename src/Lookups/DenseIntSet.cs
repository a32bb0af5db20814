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

    public int Count { get; }

    public bool IsReadOnly { get; }

    public void CopyTo(int[] array, int arrayIndex)
    {
        Param.RequireNotNull(array, nameof(array));

        // Copies in enumeration order; the array must have room for Count items from arrayIndex
        // onward.
        foreach(var i in this)
            array[arrayIndex++] = i;
    }
}
