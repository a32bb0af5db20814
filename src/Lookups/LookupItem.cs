using System.Runtime.Serialization;

namespace Elvatra.Common.Lookups;

[DataContract]
public abstract partial class LookupItem
    : IComparable<LookupItem>
{
    private string? defaultDisplayName;
    /// <summary>
    /// RowVersionAsLong is the value that is serialized; RowVersion is abstract and is not marked
    /// [DataMember].
    /// </summary>
    private long rowVersionAsLong;

    public abstract int? PrimaryKey { get; }

    protected abstract string GetDefaultDisplayName();

    /// <summary>
    /// An item with no primary key stands for the null entry in a lookup list.
    /// </summary>
    public bool IsNullValue
        => PrimaryKey is null;

    /// <summary>
    /// Computed on first access and then cached, so later changes to the item do not update it.
    /// </summary>
    public string DefaultDisplayName => defaultDisplayName ?? (defaultDisplayName = GetDefaultDisplayName());

    public abstract byte[] RowVersion { get; set; }

    [DataMember]
    public long RowVersionAsLong { get => rowVersionAsLong; set => rowVersionAsLong = value; }

    /// <summary>
    /// Sorts by default display name, then by primary key; null sorts first.
    /// </summary>
    public virtual int CompareTo(LookupItem? other)
    {
        if (other is null)
            return 1;

        int result = string.Compare(DefaultDisplayName, other.DefaultDisplayName, StringComparison.CurrentCulture);
        return result != 0 ? result : Nullable.Compare(PrimaryKey, other.PrimaryKey);
    }

    /// <summary>
    /// Lets the display name be computed again after the item's data changed.
    /// </summary>
    internal void ResetDefaultDisplayName()
    {
        defaultDisplayName = null;
    }
}
