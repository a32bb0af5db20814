/*
 * Holds the int lower-bound rules (strict and inclusive), the inclusive range rule, and the
 * property attributes that build each of them from constant arguments. When
 * CreateValidationRule<T> is called with the attributed PropertyInfo, an attribute returns a new
 * rule with its stored bounds. Each rule receives the nullable int that IntValidationRule reads
 * and treats null as valid. On failure it returns an error from an overridable format string, the
 * property description and the bound or bounds.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class IntMustBeGreaterThanAttribute : PropertyValidationAttribute
{
    private readonly int mustBeGreaterThanValue;

    public IntMustBeGreaterThanAttribute(int mustBeGreaterThanValue)
    {
        this.mustBeGreaterThanValue = mustBeGreaterThanValue;
    }

    public int MustBeGreaterThanValue => mustBeGreaterThanValue;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new IntMustBeGreaterThanRule<T>(property, mustBeGreaterThanValue);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class IntMustBeGreaterThanOrEqualToAttribute : PropertyValidationAttribute
{
    private readonly int mustBeGreaterThanOrEqualToValue;

    public IntMustBeGreaterThanOrEqualToAttribute(int mustBeGreaterThanOrEqualToValue)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    public int MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new IntMustBeGreaterThanOrEqualToRule<T>(property, mustBeGreaterThanOrEqualToValue);
    }
}

/// <summary>
/// Rejects non-null values below the bound; the bound itself passes.
/// </summary>
public class IntMustBeGreaterThanOrEqualToRule<T> : IntValidationRule<T>
{
    private readonly int mustBeGreaterThanOrEqualToValue;

    /// <summary>
    /// Used directly, the lambda gives the property to read; the attribute path uses the
    /// PropertyInfo constructor instead.
    /// </summary>
    public IntMustBeGreaterThanOrEqualToRule(Expression<Func<T, int?>> expression, int mustBeGreaterThanOrEqualToValue)
        : base(expression)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    public IntMustBeGreaterThanOrEqualToRule(PropertyInfo property, int mustBeGreaterThanOrEqualToValue)
        : base(property)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    protected override ValidationError ValidateInt(T entity, int? value)
    {
        if (value.HasValue)
        {
            // With a bound of 1, the value 1 passes and 0 gives an error. A bound of int.MinValue
            // lets every value pass.
            if (value.Value < mustBeGreaterThanOrEqualToValue)
            {
                return CreateValidationError(
                    entity, GetMessageFormatString(), PropertyDescription, mustBeGreaterThanOrEqualToValue);
            }
        }

        return null;
    }

    /// <summary>
    /// Override to swap the message; the description and bound are still passed as its arguments.
    /// </summary>
    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeGreaterThanOrEqualTo;
    }

    public int MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;
}

/// <summary>
/// Strict form of the rule above: the bound itself is rejected.
/// </summary>
public class IntMustBeGreaterThanRule<T> : IntValidationRule<T>
{
    private readonly int mustBeGreaterThanValue;

    public IntMustBeGreaterThanRule(Expression<Func<T, int?>> expression,
                                    int mustBeGreaterThan)
        : base(expression)
    {
        mustBeGreaterThanValue = mustBeGreaterThan;
    }

    public IntMustBeGreaterThanRule(PropertyInfo property, int mustBeGreaterThan)
        : base(property)
    {
        mustBeGreaterThanValue = mustBeGreaterThan;
    }

    protected override ValidationError ValidateInt(T entity, int? value)
    {
        if (value.HasValue)
        {
            // With a bound of 0, the value 0 gives an error and 1 passes. A bound of int.MaxValue
            // rejects every non-null value.
            if (value.Value <= mustBeGreaterThanValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(),
                                             PropertyDescription, mustBeGreaterThanValue);
            }
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeGreaterThan;
    }

    public int MustBeGreaterThanValue => mustBeGreaterThanValue;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class IntMustBeInRangeAttribute : PropertyValidationAttribute
{
    private readonly int minimum;
    private readonly int maximum;

    /// <summary>
    /// The bounds are stored as given. If minValue exceeds maxValue, the resulting rule rejects
    /// every non-null value.
    /// </summary>
    public IntMustBeInRangeAttribute(int minValue, int maxValue)
    {
        minimum = minValue;
        maximum = maxValue;
    }

    public int Minimum => minimum;
    public int Maximum => maximum;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        // A new rule is created on each call; the attribute keeps only the two bounds.
        return new IntMustBeInRangeRule<T>(property, minimum, maximum);
    }
}

public class IntMustBeInRangeRule<T> : IntValidationRule<T>
{
    private readonly int minimum;
    private readonly int maximum;

    public IntMustBeInRangeRule(Expression<Func<T, int?>> expression, int min, int max)
        : base(expression)
    {
        minimum = min;
        maximum = max;
    }

    public IntMustBeInRangeRule(PropertyInfo property, int min, int max)
        : base(property)
    {
        minimum = min;
        maximum = max;
    }

    protected override ValidationError ValidateInt(T entity, int? value)
    {
        if (value.HasValue)
        {
            // Both ends are inclusive: with 1 and 5, the values 1 through 5 pass, while 0 or 6
            // gives an error.
            if (value.Value < Minimum || value.Value > Maximum)
            {
                // The description, Minimum and Maximum are passed as one array, in that order.
                return CreateValidationError(
                    entity, GetMessageFormatString(), [PropertyDescription, Minimum, Maximum]);
            }
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeInRange;
    }

    public int Minimum => minimum;
    public int Maximum => maximum;
}
