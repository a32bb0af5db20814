/*
 * Reads an IEnumerable property value from the entity through a getter created once in the
 * constructor. The value, which may be null, goes to the subclass's ValidateEnumerable. The
 * expression form compiles the lambda, and the PropertyInfo form uses CreateGetter.
 */
using Elvatra.Common.Utility;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

/// <summary>
/// Base class for validating an enumerable property.
/// </summary>
public abstract class EnumerableValidationRule<T> : ValidationRule<T>
{
    private readonly Func<T, IEnumerable> getter;

    protected abstract ValidationError ValidateEnumerable(T entity, IEnumerable value);

    protected EnumerableValidationRule(Expression<Func<T, IEnumerable>> expression)
        : base(expression)
    {
        Param.RequireNotNull(expression, nameof(expression));

        getter = expression.Compile();
    }

    protected EnumerableValidationRule(PropertyInfo property)
        : base(property)
    {
        getter = CreateGetter<IEnumerable>(property);
    }

    public override ValidationError Validate(T entity)
    {
        Param.RequireNotNull(entity, nameof(entity));

        // The value itself is not null-checked; each subclass decides what null means.
        IEnumerable value = getter(entity);

        return ValidateEnumerable(entity, value);
    }
}
