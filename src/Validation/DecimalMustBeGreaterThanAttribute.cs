/*
 * Attribute that turns a marked property into a DecimalMustBeGreaterThanRule; the bound is taken
 * as a double because decimal is not a valid attribute argument type.
 */
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a decimal value must be greater than a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DecimalMustBeGreaterThanAttribute  : PropertyValidationAttribute
    {
        private readonly decimal mustBeGreaterThanValue;

        public DecimalMustBeGreaterThanAttribute(double mustBeGreaterThanValue)
        {
            // The explicit cast throws OverflowException for NaN, infinity or values outside
            // decimal's range.
            this.mustBeGreaterThanValue = (decimal)mustBeGreaterThanValue;
        }

        public decimal MustBeGreaterThanValue => mustBeGreaterThanValue;

        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DecimalMustBeGreaterThanRule<T>(property, mustBeGreaterThanValue);
        }
    }
}
