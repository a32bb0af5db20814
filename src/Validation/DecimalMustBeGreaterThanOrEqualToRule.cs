/*
 * Decimal rule that passes values equal to or greater than a fixed bound; null passes, and a
 * failure reports the property description and the bound.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class DecimalMustBeGreaterThanOrEqualToRule<T> : DecimalValidationRule<T>
    {
        private readonly decimal mustBeGreaterThanOrEqualToValue;

        public DecimalMustBeGreaterThanOrEqualToRule(Expression<Func<T, decimal?>> expression, decimal mustBeGreaterThanOrEqualToValue)
            : base(expression)
        {
            this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
        }

        public DecimalMustBeGreaterThanOrEqualToRule(PropertyInfo property, decimal mustBeGreaterThanOrEqualToValue)
            : base(property)
        {
            this.mustBeGreaterThanOrEqualToValue = mustBeGreaterThanOrEqualToValue;
        }

        protected override ValidationError? ValidateDecimal(T entity, decimal? value)
        {
            // Only values below the bound fail: with bound 0, -0.01 fails, while 0 and 0.00 pass
            // because decimal equality ignores trailing zeros, and null skips the test.
            if (value.HasValue && value.Value < mustBeGreaterThanOrEqualToValue)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, mustBeGreaterThanOrEqualToValue);
            }

            return null;
        }

        /// <summary>
        /// Virtual so a subclass can supply other message text.
        /// </summary>
        protected virtual string GetMessageFormatString()
        {
            return Resources.MustBeGreaterThanOrEqualTo;
        }

        public decimal MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;
    }
}
