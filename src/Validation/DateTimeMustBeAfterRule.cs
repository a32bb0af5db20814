/*
 * Date rule that passes only values strictly later than a fixed bound; a null value passes, and a
 * failure reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DateTimeMustBeAfterRule<T> : DateTimeValidationRule<T>
    {
        private readonly DateTime mustBeAfterValue;

        public DateTimeMustBeAfterRule(Expression<Func<T, DateTime?>> expression, DateTime mustBeAfterValue)
            : base(expression)
        {
            this.mustBeAfterValue = mustBeAfterValue;
        }

        public DateTimeMustBeAfterRule(PropertyInfo property, DateTime mustBeAfterValue)
            : base(property)
        {
            this.mustBeAfterValue = mustBeAfterValue;
        }

        protected override ValidationError? ValidateDateTime(T entity, DateTime? value)
        {
            // Equality fails because the test is <=: with a bound of noon, noon itself fails, one
            // second past noon passes, and null skips the check.
            if (value.HasValue && value.Value <= mustBeAfterValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeAfterValue);
            }

            return null;
        }

        protected virtual string GetMessageFormatString()
        {
            return Resources.DateTimeMustBeAfter;
        }

        public DateTime MustBeAfterValue => mustBeAfterValue;
    }
}
