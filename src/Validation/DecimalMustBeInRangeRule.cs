/*
 * Checks that a nullable decimal property lies between a lower and an upper bound, with both
 * bounds included. The base DecimalValidationRule reads the value through its getter and hands it
 * to ValidateDecimal. ValidateDecimal returns null when the value passes or is null.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

public class DecimalMustBeInRangeRule<T> : DecimalValidationRule<T>
{
    private readonly decimal minimum;
    private readonly decimal maximum;

    public DecimalMustBeInRangeRule(Expression<Func<T, decimal?>> expression, decimal min, decimal max)
        : base(expression)
    {
        minimum = min;
        maximum = max;
    }

    public DecimalMustBeInRangeRule(PropertyInfo property, decimal min, decimal max)
        : base(property)
    {
        minimum = min;
        maximum = max;
    }

    protected override ValidationError ValidateDecimal(T entity, decimal? value)
    {
        if (value.HasValue)
        {
            // Both bounds are inclusive: with Minimum 1 and Maximum 10, the values 1 and 10 pass
            // while 0 and 11 fail. If min exceeds max, every non-null value fails.
            if (value.Value < Minimum || value.Value > Maximum)
            {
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

    public decimal Minimum => minimum;
    public decimal Maximum => maximum;
}
