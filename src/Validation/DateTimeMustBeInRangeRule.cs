/*
 * Date rule that passes values between a minimum and a maximum, both inclusive; null passes, and a
 * failure reports the property description with both limits.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DateTimeMustBeInRangeRule<T> : DateTimeValidationRule<T>
    {
        private readonly DateTime minimum;
        private readonly DateTime maximum;

        public DateTimeMustBeInRangeRule(Expression<Func<T, DateTime?>> expression, DateTime min, DateTime max)
            : base(expression)
        {
            minimum = min;
            maximum = max;
        }

        public DateTimeMustBeInRangeRule(PropertyInfo property, DateTime min, DateTime max)
            : base(property)
        {
            minimum = min;
            maximum = max;
        }

        protected override ValidationError? ValidateDateTime(T entity, DateTime? value)
        {
            if (value != null)
            {
                // Limits are inclusive: with minimum 9:00 and maximum 17:00, both 9:00 and 17:00
                // pass while 17:00:01 fails; if the minimum is later than the maximum every
                // non-null value fails.
                if (value.Value < Minimum || value.Value > Maximum)
                {
                    return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, Minimum, Maximum);
                }
            }

            return null;
        }

        protected virtual string GetMessageFormatString() => Resources.DateTimeMustBeInRange;

        public DateTime Minimum => minimum;

        public DateTime Maximum => maximum;
    }
}
