/*
 * Date rule that passes values equal to or later than a fixed bound; null passes, and a failure
 * reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DateTimeMustBeOnOrAfterRule<T> : DateTimeValidationRule<T>
    {
        private readonly DateTime mustBeOnOrAfterValue;

        public DateTimeMustBeOnOrAfterRule(Expression<Func<T, DateTime?>> expression, DateTime mustBeOnOrAfterValue)
            : base(expression)
        {
            this.mustBeOnOrAfterValue = mustBeOnOrAfterValue;
        }

        public DateTimeMustBeOnOrAfterRule(PropertyInfo property, DateTime mustBeOnOrAfterValue)
            : base(property)
        {
            this.mustBeOnOrAfterValue = mustBeOnOrAfterValue;
        }

        protected override ValidationError? ValidateDateTime(T entity, DateTime? value)
        {
            // Only strictly earlier values fail: with a bound of noon, noon passes and one second
            // before noon fails. DateTime comparison looks at ticks alone, so Kind is not
            // considered.
            if (value.HasValue && value.Value < mustBeOnOrAfterValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeOnOrAfterValue);
            }

            return null;
        }

        protected virtual string GetMessageFormatString()
        {
            return Resources.DateTimeMustBeOnOrAfter;
        }

        public DateTime MustBeOnOrAfterValue => mustBeOnOrAfterValue;
    }
}
