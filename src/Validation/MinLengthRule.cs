/*
 * Requires a string property to have at least a given number of characters, with an attribute that
 * builds the rule from a constant minimum. Null and blank values are left alone, so the rule only
 * judges values that hold some non-space text.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MinLengthAttribute : PropertyValidationAttribute
{
    private readonly int minLength;

    public MinLengthAttribute(int minLength)
    {
        this.minLength = minLength;
    }

    public int MinLength => minLength;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MinLengthRule<T>(property, minLength);
    }
}

public class MinLengthRule<T> : StringValidationRule<T>
{
    private readonly int minLength;

    public MinLengthRule(Expression<Func<T, string>> expression, int minLength)
        : base(expression)
    {
        this.minLength = minLength;
    }

    public MinLengthRule(PropertyInfo property, int minLength)
        : base(property)
    {
        this.minLength = minLength;
    }

    protected override ValidationError ValidateString(T entity, string value)
    {
        // Whitespace-only strings skip the check entirely, but a value with text is measured
        // untrimmed. With a minimum of 3, two spaces pass, "ab" fails and " ab" passes.
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (value.Length < minLength)
            {
                return CreateValidationError(
                    entity, GetMessageFormatString(), PropertyDescription, minLength);
            }
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.CannotBeShorterThan;
    }

    public int MinLength => minLength;
}
