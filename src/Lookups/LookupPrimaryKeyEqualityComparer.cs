/*
 * Compares lookup items by PrimaryKey alone through one shared instance; the private constructor
 * keeps Instance as the only one.
 */
namespace Elvatra.Common.Lookups;

using System.Collections.Generic;

public sealed class LookupPrimaryKeyEqualityComparer<T> : IEqualityComparer<T> where T : LookupItem
{
    private readonly static LookupPrimaryKeyEqualityComparer<T> instance = new LookupPrimaryKeyEqualityComparer<T>();
    private LookupPrimaryKeyEqualityComparer() {}
    
    public static LookupPrimaryKeyEqualityComparer<T> Instance => LookupPrimaryKeyEqualityComparer<T>.instance;

    public bool Equals(T x, T y)
    {
        return GetPrimaryKey(x) == GetPrimaryKey(y);
    }
    
    /// <summary>
    /// A null item counts as key 0, so it equals, and hashes like, an item whose PrimaryKey is 0.
    /// </summary>
    private static int? GetPrimaryKey(T item) => item != null ? item.PrimaryKey : 0;

    public int GetHashCode(T obj)
    {
        return GetPrimaryKey(obj).GetHashCode();
    }
}
