/*
 * Reads a nullable double from an entity through a getter built once in the constructor, either
 * from a compiled expression or from CreateGetter on a PropertyInfo. On each Validate call it
 * hands the value to the subclass's ValidateDouble.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

/// <summary>
/// Base class for validating a double property.
/// </summary>
public abstract class DoubleValidationRule<T> : ValidationRule<T>
{
    private readonly Func<T, double?> getter;

    protected abstract ValidationError ValidateDouble(T entity, double? value);

    protected DoubleValidationRule(Expression<Func<T, double?>> expression)
        : base(expression)
    {
        Param.RequireNotNull(expression, nameof(expression));

        getter = expression.Compile();
    }

    protected DoubleValidationRule(PropertyInfo property)
        : base(property)
    {
        getter = CreateGetter<double?>(property);
    }

    public override ValidationError Validate(T entity)
    {
        // The entity is checked before the getter runs, since the getter reads a property from it.
        Param.RequireNotNull(entity, nameof(entity));

        double? value = getter(entity);

        return ValidateDouble(entity, value);
    }
}
