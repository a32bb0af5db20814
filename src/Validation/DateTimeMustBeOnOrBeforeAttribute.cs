using System.Globalization;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a date and time value must be on or before a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeMustBeOnOrBeforeAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Passed unchanged to each rule this attribute creates.
        /// </summary>
        private readonly DateTime mustBeOnOrBeforeValue;

        public DateTimeMustBeOnOrBeforeAttribute(string mustBeOnOrBeforeValue)
        {
            this.mustBeOnOrBeforeValue = DateTime.Parse(mustBeOnOrBeforeValue, CultureInfo.InvariantCulture);
        }

        public DateTime MustBeOnOrBeforeValue => mustBeOnOrBeforeValue;

        /// <summary>
        /// Creates an inclusive rule: a value equal to the limit passes.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DateTimeMustBeOnOrBeforeRule<T>(property, mustBeOnOrBeforeValue);
        }
    }
}
