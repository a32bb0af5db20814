/*
 * Decimal rule that passes only values strictly greater than a fixed bound; null passes, and a
 * failure reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DecimalMustBeGreaterThanRule<T> : DecimalValidationRule<T>
    {
        private readonly decimal mustBeGreaterThanValue;

        public DecimalMustBeGreaterThanRule(Expression<Func<T, decimal?>> expression, decimal mustBeGreaterThanValue)
            : base(expression)
        {
            this.mustBeGreaterThanValue = mustBeGreaterThanValue;
        }

        public DecimalMustBeGreaterThanRule(PropertyInfo property, decimal mustBeGreaterThanValue)
            : base(property)
        {
            this.mustBeGreaterThanValue = mustBeGreaterThanValue;
        }

        protected override ValidationError? ValidateDecimal(T entity, decimal? value)
        {
            // The test is <=, so the bound itself fails: with bound 10, 10 fails and 10.01 passes;
            // value != null is the same check as HasValue.
            if (value != null && value.Value <= mustBeGreaterThanValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeGreaterThanValue);
            }

            return null;
        }

        /// <summary>
        /// Virtual hook for other message text.
        /// </summary>
        protected virtual string GetMessageFormatString()
        {
            return Resources.MustBeGreaterThan;
        }

        public decimal MustBeGreaterThanValue => mustBeGreaterThanValue;
    }
}
