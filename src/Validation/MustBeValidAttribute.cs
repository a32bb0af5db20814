/*
 * Property attribute that, when asked for a rule, returns a new MustBeValidRule<T> for the
 * attributed property.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MustBeValidAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MustBeValidRule<T>(property);
    }
}
