/*
 * Date rule that passes values equal to or earlier than a fixed bound; null passes, and a failure
 * reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DateTimeMustBeOnOrBeforeRule<T> : DateTimeValidationRule<T>
    {
        private readonly DateTime mustBeOnOrBeforeValue;

        public DateTimeMustBeOnOrBeforeRule(Expression<Func<T, DateTime?>> expression, DateTime mustBeOnOrBeforeValue)
            : base(expression)
        {
            this.mustBeOnOrBeforeValue = mustBeOnOrBeforeValue;
        }

        public DateTimeMustBeOnOrBeforeRule(PropertyInfo property, DateTime mustBeOnOrBeforeValue)
            : base(property)
        {
            this.mustBeOnOrBeforeValue = mustBeOnOrBeforeValue;
        }

        protected override ValidationError? ValidateDateTime(T entity, DateTime? value)
        {
            // Only strictly later values fail: with a bound of noon, noon passes and one second
            // after noon fails; a null value never reaches the comparison.
            if (value.HasValue && value.Value > mustBeOnOrBeforeValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeOnOrBeforeValue);
            }

            return null;
        }

        /// <summary>
        /// Virtual so a subclass can swap the message text.
        /// </summary>
        protected virtual string GetMessageFormatString()
        {
            return Resources.DateTimeMustBeOnOrBefore;
        }

        public DateTime MustBeOnOrBeforeValue => mustBeOnOrBeforeValue;
    }
}
