/*
 * Attribute that turns a marked property into a DateTimeMustBeAfterRule; the bound arrives as a
 * string because attribute arguments cannot be DateTime values.
 */
using System.Globalization;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a date and time value must be after a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeMustBeAfterAttribute : PropertyValidationAttribute
    {
        private readonly DateTime mustBeAfterValue;

        public DateTimeMustBeAfterAttribute(string mustBeAfterValue)
        {
            // Invariant culture keeps the parse independent of the machine's locale; an unparsable
            // string throws when the attribute is constructed.
            this.mustBeAfterValue = DateTime.Parse(mustBeAfterValue, CultureInfo.InvariantCulture);
        }

        public DateTime MustBeAfterValue => mustBeAfterValue;

        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DateTimeMustBeAfterRule<T>(property, mustBeAfterValue);
        }
    }
}
