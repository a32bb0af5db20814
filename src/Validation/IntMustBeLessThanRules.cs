/*
 * Holds the int upper-bound rules (strict and inclusive) and the property attributes that create
 * them from constant bounds. Each rule gets the nullable int from IntValidationRule and treats
 * null as valid. For a value past the bound, it returns an error whose format arguments are the
 * property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class IntMustBeLessThanAttribute : PropertyValidationAttribute
{
    private readonly int mustBeLessThanValue;

    public IntMustBeLessThanAttribute(int mustBeLessThanValue)
    {
        this.mustBeLessThanValue = mustBeLessThanValue;
    }

    public int MustBeLessThanValue => mustBeLessThanValue;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new IntMustBeLessThanRule<T>(property, mustBeLessThanValue);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class IntMustBeLessThanOrEqualToAttribute : PropertyValidationAttribute
{
    private readonly int mustBeLessThanOrEqualToValue;

    public IntMustBeLessThanOrEqualToAttribute(int mustBeLessThanOrEqualToValue)
    {
        this.mustBeLessThanOrEqualToValue = mustBeLessThanOrEqualToValue;
    }

    public int MustBeLessThanOrEqualToValue => mustBeLessThanOrEqualToValue;

    /// <summary>
    /// Each call returns a fresh rule tied to the given property.
    /// </summary>
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new IntMustBeLessThanOrEqualToRule<T>(property, mustBeLessThanOrEqualToValue);
    }
}

/// <summary>
/// Inclusive upper bound: the bound itself is accepted.
/// </summary>
public class IntMustBeLessThanOrEqualToRule<T> : IntValidationRule<T>
{
    private readonly int mustBeLessThanOrEqualToValue;

    public IntMustBeLessThanOrEqualToRule(Expression<Func<T, int?>> expression, int mustBeLessThanOrEqualToValue)
        : base(expression)
    {
        this.mustBeLessThanOrEqualToValue = mustBeLessThanOrEqualToValue;
    }

    public IntMustBeLessThanOrEqualToRule(PropertyInfo property, int mustBeLessThanOrEqualToValue)
        : base(property)
    {
        this.mustBeLessThanOrEqualToValue = mustBeLessThanOrEqualToValue;
    }

    protected override ValidationError ValidateInt(T entity, int? value)
    {
        // The null test comes first, so Value is read only when a value is present. With a bound
        // of 10, the value 10 passes and 11 fails.
        if (value.HasValue && value.Value > mustBeLessThanOrEqualToValue)
        {
            return CreateValidationError(
                entity, GetMessageFormatString(), PropertyDescription, mustBeLessThanOrEqualToValue);
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeLessThanOrEqualTo;
    }

    public int MustBeLessThanOrEqualToValue => mustBeLessThanOrEqualToValue;
}

/// <summary>
/// Strict upper bound: the bound itself is rejected.
/// </summary>
public class IntMustBeLessThanRule<T> : IntValidationRule<T>
{
    private readonly int mustBeLessThanValue;

    public IntMustBeLessThanRule(Expression<Func<T, int?>> expression,
                                 int mustBeLessThanValue)
        : base(expression)
    {
        this.mustBeLessThanValue = mustBeLessThanValue;
    }

    public IntMustBeLessThanRule(PropertyInfo property, int mustBeLessThanValue)
        : base(property)
    {
        this.mustBeLessThanValue = mustBeLessThanValue;
    }

    protected override ValidationError ValidateInt(T entity, int? value)
    {
        // With a bound of 10, the value 9 passes and 10 fails. A bound of int.MinValue rejects
        // every non-null value.
        if (value.HasValue && value.Value >= mustBeLessThanValue)
        {
            return CreateValidationError(
                entity, GetMessageFormatString(), PropertyDescription, mustBeLessThanValue);
        }

        return null;
    }

    /// <summary>
    /// Override to change the message text; the arguments stay the description and the bound.
    /// </summary>
    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeLessThan;
    }

    public int MustBeLessThanValue => mustBeLessThanValue;
}
