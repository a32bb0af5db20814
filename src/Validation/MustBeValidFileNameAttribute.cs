/*
 * Property attribute whose CreateValidationRule<T> returns a new MustBeValidFileNameRule<T> for
 * the attributed property.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MustBeValidFileNameAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MustBeValidFileNameRule<T>(property);
    }
}
