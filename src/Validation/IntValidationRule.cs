/*
 * Reads a nullable int from an entity through a getter built once in the constructor, then passes
 * it to the subclass's ValidateInt on each Validate call. A lambda over a plain int property fits
 * the expression form, since int converts implicitly to int?.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

/// <summary>
/// Base class for validating an int property.
/// </summary>
public abstract class IntValidationRule<T> : ValidationRule<T>
{
    private readonly Func<T, int?> getter;

    protected abstract ValidationError ValidateInt(T entity, int? value);

    protected IntValidationRule(Expression<Func<T, int?>> expression)
        : base(expression)
    {
        Param.RequireNotNull(expression, nameof(expression));

        getter = expression.Compile();
    }

    protected IntValidationRule(PropertyInfo property)
        : base(property)
    {
        getter = CreateGetter<int?>(property);
    }

    public override ValidationError Validate(T entity)
    {
        Param.RequireNotNull(entity, nameof(entity));

        int? value = getter(entity);

        return ValidateInt(entity, value);
    }
}
