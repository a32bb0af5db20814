/*
 * Validates every element of a collection property with the rules that
 * ValidationUtility.GetValidatorForType gives for that element's own runtime type. All element
 * errors are gathered into one composite error on the owning entity. A null collection, or one
 * whose elements all pass, gives no error.
 */
using Elvatra.Common.Utility;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MustAllBeValidAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MustAllBeValidRule<T>(property);
    }
}

public class MustAllBeValidRule<T> : ValidationRule<T>
{
    private readonly Func<T, IEnumerable> getter;

    public MustAllBeValidRule(Expression<Func<T, IEnumerable>> expression)
        : base(expression)
    {
        Param.RequireNotNull(expression, nameof(expression));

        getter = expression.Compile();
    }

    public MustAllBeValidRule(PropertyInfo property)
        : base(property)
    {
        getter = CreateGetter<IEnumerable>(property);
    }

    public override ValidationError Validate(T entity)
    {
        Param.RequireNotNull(entity, nameof(entity));

        IEnumerable value = getter(entity);
        if (value == null) return null;

        var errors = new ValidationErrorListBuilder();

        IValidationRule[] rules = null;
        // Rules are looked up again only when an element's type differs from the previous
        // element's type. A run of same-typed elements reuses one array, while a list alternating
        // A, B, A does three lookups.
        Type lastType = null;

        foreach (object obj in value)
        {
            // A null element has no type and so no rules to run.
            if (obj == null) continue;

            Type objType = obj.GetType();

            if (lastType != objType)
            {
                lastType = objType;
                rules = ValidationUtility.GetValidatorForType(objType).Rules.ToArray();
            }

            for (int i = 0; i < rules.Length; i++)
            {
                // Every rule runs against the element itself, and errors from all elements collect
                // in one builder instead of stopping at the first.
                errors.AddIfNotNull(rules[i].Validate(obj));
            }
        }

        if (!errors.IsEmpty)
        {
            return CreateCompositeValidationError(entity, errors.Result.AsReadOnly());
        }

        return null;
    }
}
