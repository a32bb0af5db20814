/*
 * Holds the double comparison rules (greater than, greater than or equal to, inclusive range) and
 * the property attributes that build them. Each attribute stores its constant bounds. When
 * CreateValidationRule<T> is called with the attributed PropertyInfo, it returns a new rule
 * carrying those same bounds. Each rule receives the value that DoubleValidationRule reads and
 * skips a null value. On failure it returns an error built from an overridable format string, the
 * property description and the bound or bounds.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class DoubleMustBeGreaterThanAttribute : PropertyValidationAttribute
{
    private readonly double mustBeGreaterThanValue;

    public DoubleMustBeGreaterThanAttribute(double mustBeGreaterThanValue)
    {
        this.mustBeGreaterThanValue = mustBeGreaterThanValue;
    }

    public double MustBeGreaterThanValue => mustBeGreaterThanValue;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new DoubleMustBeGreaterThanRule<T>(property, mustBeGreaterThanValue);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class DoubleMustBeGreaterThanOrEqualToAttribute : PropertyValidationAttribute
{
    private readonly double mustBeGreaterThanOrEqualToValue;

    public DoubleMustBeGreaterThanOrEqualToAttribute(double mustBeGreaterThanOrEqualToValue)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    public double MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new DoubleMustBeGreaterThanOrEqualToRule<T>(property, mustBeGreaterThanOrEqualToValue);
    }
}

/// <summary>
/// Rejects non-null values below the bound. It can be used directly with a lambda or built by
/// DoubleMustBeGreaterThanOrEqualToAttribute.
/// </summary>
public class DoubleMustBeGreaterThanOrEqualToRule<T> : DoubleValidationRule<T>
{
    private readonly double mustBeGreaterThanOrEqualToValue;

    public DoubleMustBeGreaterThanOrEqualToRule(Expression<Func<T, double?>> expression, double mustBeGreaterThanOrEqualToValue)
        : base(expression)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    public DoubleMustBeGreaterThanOrEqualToRule(PropertyInfo property, double mustBeGreaterThanOrEqualToValue)
        : base(property)
    {
        this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
    }

    protected override ValidationError ValidateDouble(T entity, double? value)
    {
        if (value.HasValue)
        {
            // Equality passes: with a bound of 0, the value 0 gives no error and -0.1 gives one. A
            // NaN value makes this comparison false, so it gives no error.
            if (value.Value < mustBeGreaterThanOrEqualToValue)
            {
                return CreateValidationError(
                    entity, GetMessageFormatString(), PropertyDescription, mustBeGreaterThanOrEqualToValue);
            }
        }

        return null;
    }

    /// <summary>
    /// Overriding this changes the message text; the arguments passed with it stay the same.
    /// </summary>
    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeGreaterThanOrEqualTo;
    }

    public double MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;
}

/// <summary>
/// Strict counterpart of the greater-than-or-equal rule: it takes the same arguments, but the bound
/// itself is rejected.
/// </summary>
public class DoubleMustBeGreaterThanRule<T> : DoubleValidationRule<T>
{
    private readonly double mustBeGreaterThanValue;

    public DoubleMustBeGreaterThanRule(Expression<Func<T, double?>> expression,
                                       double mustBeGreaterThan)
        : base(expression)
    {
        mustBeGreaterThanValue = mustBeGreaterThan;
    }

    public DoubleMustBeGreaterThanRule(PropertyInfo property, double mustBeGreaterThan)
        : base(property)
    {
        mustBeGreaterThanValue = mustBeGreaterThan;
    }

    protected override ValidationError ValidateDouble(T entity, double? value)
    {
        if (value.HasValue)
        {
            // The bound itself fails: with a bound of 0, the value 0 gives an error and 0.1
            // passes. NaN makes the comparison false, so it gives no error.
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

    public double MustBeGreaterThanValue => mustBeGreaterThanValue;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class DoubleMustBeInRangeAttribute : PropertyValidationAttribute
{
    private readonly double minimum;
    private readonly double maximum;

    /// <summary>
    /// The order of the bounds is not checked here. If minValue exceeds maxValue, the rule built
    /// from this attribute fails every non-null value.
    /// </summary>
    public DoubleMustBeInRangeAttribute(double minValue, double maxValue)
    {
        minimum = minValue;
        maximum = maxValue;
    }

    public double Minimum => minimum;
    public double Maximum => maximum;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new DoubleMustBeInRangeRule<T>(property, minimum, maximum);
    }
}

public class DoubleMustBeInRangeRule<T> : DoubleValidationRule<T>
{
    private readonly double minimum;
    private readonly double maximum;

    public DoubleMustBeInRangeRule(Expression<Func<T, double?>> expression, double min, double max)
        : base(expression)
    {
        minimum = min;
        maximum = max;
    }
    
    public DoubleMustBeInRangeRule(PropertyInfo property, double min, double max)
        : base(property)
    {
        minimum = min;
        maximum = max;
    }

    protected override ValidationError ValidateDouble(T entity, double? value)
    {
        if (value.HasValue)
        {
            // Both bounds are inclusive: with 0 and 1, the values 0 and 1 pass and 1.5 fails. A
            // NaN value fails neither comparison, so it passes.
            if (value.Value < Minimum || value.Value > Maximum)
            {
                // The values go to the format string as one array: the property description first,
                // then Minimum, then Maximum.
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

    public double Minimum => minimum;
    public double Maximum => maximum;
}
