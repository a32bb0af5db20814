/*
 * Attribute that turns a marked property into a DateTimeMustBeBeforeRule; the bound is given as a
 * string because attribute arguments cannot be DateTime values.
 */
using System.Globalization;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a date and time value must be before a specific value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeMustBeBeforeAttribute : PropertyValidationAttribute
    {
        private readonly DateTime mustBeBeforeValue;

        public DateTimeMustBeBeforeAttribute(string mustBeBeforeValue)
        {
            // Invariant culture keeps the parsed bound the same on every machine; a malformed
            // string throws when the attribute is instantiated.
            this.mustBeBeforeValue = DateTime.Parse(mustBeBeforeValue, CultureInfo.InvariantCulture);
        }

        public DateTime MustBeBeforeValue => mustBeBeforeValue;

        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new DateTimeMustBeBeforeRule<T>(property, mustBeBeforeValue);
        }
    }
}
