/*
 * Pairs a value with a formatting function used by ToString. Equality and the hash code look only
 * at the wrapped value, so two wrappers with different formatters but equal items are equal, and a
 * null item hashes to 0.
 */
namespace Elvatra.Common.Utility;

public class ToStringWrapper<T>
    : IEquatable<ToStringWrapper<T>>
{
    private readonly T item;
    private readonly Func<T, string> toString;

    public ToStringWrapper(T item, Func<T, string> toString)
    {
        Param.RequireNotNull(toString, nameof(toString));

        this.item = item;
        this.toString = toString;
    }

    public T Item => item;

    public override string ToString()
        => toString(item);

    public override bool Equals(object? obj)
        => Equals(obj as ToStringWrapper<T>);

    public bool Equals(ToStringWrapper<T>? other)
        => other != null && Equals(item, other.item);

    public override int GetHashCode()
        => item?.GetHashCode() ?? 0;
}
