using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a string value cannot be empty
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CannotBeEmptyAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Builds a rule bound to the given property of the entity type T.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new CannotBeEmptyRule<T>(property);
        }
    }
}
