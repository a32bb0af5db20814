/*
 * Requires a property of reference or nullable type to hold a value, with an attribute to apply
 * it. The constructor refuses plain value types and compiles a lambda that tests the property
 * against null. Validate returns an error carrying the property description when that test fails.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MustBeSelectedAttribute : PropertyValidationAttribute
{
    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MustBeSelectedRule<T>(property);
    }
}

public class MustBeSelectedRule<T> : ValidationRule<T>
{
    private readonly Func<T, bool> isSelectedTest;

    /// <summary>
    /// The lambda form is turned into a PropertyInfo by PropertyNameHelper.GetPropertyInfo and then
    /// goes through the same checks.
    /// </summary>
    public MustBeSelectedRule(Expression<Func<T, object>> expression)
        : this(PropertyNameHelper.GetPropertyInfo(expression))
    {
    }

    public MustBeSelectedRule(PropertyInfo property)
        : base(property)
    {
        Param.RequireNotNull(property, nameof(property));

        // A plain value type can never be null, so it is refused: int? passes this test, while int
        // throws.
        if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
        {
            ThrowInvalidTypeException();
        }

        var param = Expression.Parameter(typeof(T));
        var testExpression = Expression.NotEqual(Expression.Property(param, property), Expression.Constant(null));
        // The test is compiled once here, and each Validate call only invokes the delegate.
        isSelectedTest = Expression.Lambda<Func<T, bool>>(testExpression, param).Compile();
    }

    private static void ThrowInvalidTypeException()
    {
        throw new InvalidOperationException("MustBeSelectedRule can only be used on reference/nullable types");
    }

    public override ValidationError Validate(T entity)
    {
        Param.RequireNotNull(entity, nameof(entity));

        if (isSelectedTest(entity)) return null;

        return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription);
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.MustBeSelected;
    }
}
