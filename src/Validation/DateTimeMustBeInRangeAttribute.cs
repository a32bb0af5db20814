using System.Globalization;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a date and time value must be within an inclusive range of minimum and maximum values
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeMustBeInRangeAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Bounds are inclusive and are not checked to be in order.
        /// </summary>
        private readonly DateTime minimum;
        private readonly DateTime maximum;

        public DateTimeMustBeInRangeAttribute(string minimum, string maximum)
        {
            this.minimum = DateTime.Parse(minimum, CultureInfo.InvariantCulture);
            this.maximum = DateTime.Parse(maximum, CultureInfo.InvariantCulture);
        }

        public DateTime Minimum => minimum;

        public DateTime Maximum => maximum;

        /// <summary>
        /// Creates a rule with the same inclusive minimum and maximum.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DateTimeMustBeInRangeRule<T>(property, minimum, maximum);
        }
    }
}
