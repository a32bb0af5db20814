using System.Reflection;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Indicates that a string value cannot be empty or contain whitespace only
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CannotBeEmptyOrWhiteSpaceAttribute : PropertyValidationAttribute
    {
        /// <summary>
        /// Builds a whitespace-aware rule bound to the given property.
        /// </summary>
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new CannotBeEmptyOrWhiteSpaceRule<T>(property);
        }
    }
}
