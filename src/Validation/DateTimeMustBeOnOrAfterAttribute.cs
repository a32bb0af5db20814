using System.Globalization;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a date and time value must be on or after a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeMustBeOnOrAfterAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Passed unchanged to each rule this attribute creates.
        /// </summary>
        private readonly DateTime mustBeOnOrAfterValue;

        public DateTimeMustBeOnOrAfterAttribute(string mustBeOnOrAfterValue)
        {
            this.mustBeOnOrAfterValue = DateTime.Parse(mustBeOnOrAfterValue, CultureInfo.InvariantCulture);
        }

        public DateTime MustBeOnOrAfterValue => mustBeOnOrAfterValue;

        /// <summary>
        /// Creates an inclusive rule: a value equal to the limit passes.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DateTimeMustBeOnOrAfterRule<T>(property, mustBeOnOrAfterValue);
        }
    }
}
