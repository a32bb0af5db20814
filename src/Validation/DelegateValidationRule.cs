/*
 * Wraps a caller-supplied function as a validation rule; Validate returns whatever the function
 * returns for the entity. Two rules are equal when they have the same runtime type and equal
 * delegates. The hash code comes from the delegate, so Equals and GetHashCode agree.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;

namespace Elvatra.Common.Validation;

public class DelegateValidationRule<T> : ValidationRule<T>
{
    private readonly Func<T, ValidationError> getError;

    public DelegateValidationRule(Func<T, ValidationError> getError)
        : base(null, null)
    {
        Param.RequireNotNull(getError, nameof(getError));

        this.getError = getError;
    }

    public DelegateValidationRule(Expression<Func<T, object>> propertyGetter, Func<T, ValidationError> getError)
        : base(propertyGetter)
    {
        Param.RequireNotNull(getError, nameof(getError));

        this.getError = getError;
    }

    public override ValidationError Validate(T entity)
    {
        // Unlike the typed rules, there is no null check on entity here; it goes to the delegate
        // as given.
        return getError(entity);
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (obj.GetType() != GetType()) return false;

        return ((DelegateValidationRule<T>)obj).getError == getError;
    }

    public override int GetHashCode()
    {
        return getError.GetHashCode();
    }
}
