/*
 * A value paired with a display description, plus helpers to build one and to put an empty choice
 * first in a list. Equality needs both the value and the description to match.
 */
namespace Elvatra.Common.Utility;

public static class ValueAndDescription
{
    public static ValueAndDescription<T> Create<T>(T value, string description)
        => new ValueAndDescription<T>(value, description);

    public static IEnumerable<ValueAndDescription<T>> IncludeNullValueAtStart<T>(this IEnumerable<ValueAndDescription<T>> items)
        where T : class
            => IncludeNullValueAtStart(items, string.Empty);

    public static IEnumerable<ValueAndDescription<T>> IncludeNullValueAtStart<T>(this IEnumerable<ValueAndDescription<T>> items, string description)
        where T : class
    {
        Param.RequireNotNull(items, nameof(items));

        // Because this is an iterator, the null check on items runs only when enumeration starts;
        // the leading entry has a null value and the given description, which is empty by default.
        yield return new ValueAndDescription<T>(null, description);
        foreach(ValueAndDescription<T> item in items)
            yield return item;
    }
}

public class ValueAndDescription<T>
    : IValueAndDescription<T>
{
    private readonly T value;
    private readonly string description;

    public ValueAndDescription(T value, string description)
    {
        this.value = value;
        this.description = description;
    }

    public T Value => value;

    public string Description => description;

    public override bool Equals(object? obj)
        => obj is ValueAndDescription<T> other &&
            Equals(other.value, value) &&
            Equals(other.description, description);

    public override int GetHashCode()
        => HashCodeUtility.CombineHashCodes(value, description);

    /// <summary>
    /// A value of 5 described as "Five" prints "{5: Five}"; a null value prints "{: Five}".
    /// </summary>
    public override string ToString()
        => "{" + value?.ToString() + ": " + description + "}";
}
