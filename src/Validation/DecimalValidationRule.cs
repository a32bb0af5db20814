/*
 * Reads a nullable decimal from an entity and passes it to the subclass's ValidateDecimal. The
 * getter is built once, either by compiling the expression or by CreateGetter from a PropertyInfo.
 * That getter is then reused on every Validate call.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

/// <summary>
/// Base class for validating a decimal property.
/// </summary>
public abstract class DecimalValidationRule<T> : ValidationRule<T>
{
    private readonly Func<T, decimal?> getter;

    protected abstract ValidationError ValidateDecimal(T entity, decimal? value);
    
    protected DecimalValidationRule(Expression<Func<T, decimal?>> expression)
        : base(expression)
    {
        // The base constructor has already received expression by the time this check runs, so the
        // check only guards the Compile call.
        Param.RequireNotNull(expression, nameof(expression));

        getter = expression.Compile();
    }

    protected DecimalValidationRule(PropertyInfo property)
        : base(property)
    {
        getter = CreateGetter<decimal?>(property);
    }

    public override ValidationError Validate(T entity)
    {
        Param.RequireNotNull(entity, nameof(entity));

        decimal? value = getter(entity);

        return ValidateDecimal(entity, value);
    }
}
