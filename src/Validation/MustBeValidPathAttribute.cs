/*
 * Marks a property so that the validator builds a MustBeValidPathRule for it, named and described
 * from that property.
 */
using System.Reflection;

namespace Elvatra.Common.Validation
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MustBeValidPathAttribute : PropertyValidationAttribute
    {
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new MustBeValidPathRule<T>(property);
        }
    }
}
