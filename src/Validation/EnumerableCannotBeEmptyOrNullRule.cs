/*
 * Holds two rules that fail when a collection property has no elements, and the attributes that
 * create them for a property. EnumerableCannotBeEmptyOrNullRule also fails when the collection is
 * null, while EnumerableCannotBeEmptyRule lets null through. Both use the same message resource.
 * Both stop enumerating at the first element, so a collection is never walked to its end.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class EnumerableCannotBeEmptyAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new EnumerableCannotBeEmptyRule<T>(property);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class EnumerableCannotBeEmptyOrNullAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new EnumerableCannotBeEmptyOrNullRule<T>(property);
    }
}

public class EnumerableCannotBeEmptyOrNullRule<T> : EnumerableValidationRule<T>
{
    public EnumerableCannotBeEmptyOrNullRule(Expression<Func<T, IEnumerable>> expression)
        : base(expression) { }

    public EnumerableCannotBeEmptyOrNullRule(PropertyInfo property)
        : base(property) { }

    protected override ValidationError ValidateEnumerable(T entity, IEnumerable value)
    {
        if (value != null)
        {
            // Reaching one element proves the collection is not empty, and nothing further is
            // enumerated.
            foreach (object item in value) return null;
        }

        // Reached for both null and empty input, so a null list and an empty list give the same
        // error.
        return CreateError(entity);
    }

    private ValidationError CreateError(T entity)
    {
        return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription);
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.EnumerableCannotBeEmpty;
    }
}

public class EnumerableCannotBeEmptyRule<T> : EnumerableValidationRule<T>
{
    public EnumerableCannotBeEmptyRule(Expression<Func<T, IEnumerable>> expression)
        : base(expression) { }

    public EnumerableCannotBeEmptyRule(PropertyInfo property)
        : base(property) { }

    protected override ValidationError ValidateEnumerable(T entity, IEnumerable value)
    {
        // Null counts as valid here; only an existing but empty collection gives an error.
        if (value == null) return null;

        foreach (object item in value) return null;

        return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription);
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.EnumerableCannotBeEmpty;
    }
}
