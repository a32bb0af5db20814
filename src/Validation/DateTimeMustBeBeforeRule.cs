/*
 * Date rule that passes only values strictly earlier than a fixed bound; null passes, and a
 * failure reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DateTimeMustBeBeforeRule<T> : DateTimeValidationRule<T>
    {
        private readonly DateTime mustBeBeforeValue;

        public DateTimeMustBeBeforeRule(Expression<Func<T, DateTime?>> expression, DateTime mustBeBeforeValue)
            : base(expression)
        {
            this.mustBeBeforeValue = mustBeBeforeValue;
        }

        public DateTimeMustBeBeforeRule(PropertyInfo property, DateTime mustBeBeforeValue)
            : base(property)
        {
            this.mustBeBeforeValue = mustBeBeforeValue;
        }

        protected override ValidationError? ValidateDateTime(T entity, DateTime? value)
        {
            // The test is >=, so the bound itself fails: with a bound of noon, noon fails and one
            // second before noon passes.
            if (value.HasValue && value.Value >= mustBeBeforeValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeBeforeValue);
            }

            return null;
        }

        /// <summary>
        /// Virtual hook for replacing the message text.
        /// </summary>
        protected virtual string GetMessageFormatString()
        {
            return Resources.DateTimeMustBeBefore;
        }

        public DateTime MustBeBeforeValue => mustBeBeforeValue;
    }
}
