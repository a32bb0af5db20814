using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a decimal value must be greater than or equal to a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DecimalMustBeGreaterThanOrEqualToAttribute  : PropertyValidationAttribute
    {
        /// <summary>
        /// Passed unchanged to each rule this attribute creates.
        /// </summary>
        private readonly decimal mustBeGreaterThanOrEqualToValue;

        public DecimalMustBeGreaterThanOrEqualToAttribute(double mustBeGreaterThanOrEqualToValue)
        {
            this.mustBeGreaterThanOrEqualToValue = (decimal)mustBeGreaterThanOrEqualToValue;
        }

        public decimal MustBeGreaterThanOrEqualToValue => mustBeGreaterThanOrEqualToValue;

        /// <summary>
        /// Creates an inclusive rule: a value equal to the limit passes.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DecimalMustBeGreaterThanOrEqualToRule<T>(property, mustBeGreaterThanOrEqualToValue);
        }
    }
}
