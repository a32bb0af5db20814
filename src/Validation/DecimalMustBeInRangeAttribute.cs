using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a decimal value must be within an inclusive range of minimum and maximum values
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DecimalMustBeInRangeAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Bounds are inclusive and are not checked to be in order.
        /// </summary>
        private readonly decimal minimum;
        private readonly decimal maximum;

        public DecimalMustBeInRangeAttribute(double minimum, double maximum)
        {
            this.minimum = (decimal)minimum;
            this.maximum = (decimal)maximum;
        }

        public decimal Minimum => minimum;

        public decimal Maximum => maximum;

        /// <summary>
        /// Creates a rule with the same inclusive minimum and maximum.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DecimalMustBeInRangeRule<T>(property, minimum, maximum);
        }
    }
}
