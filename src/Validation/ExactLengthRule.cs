/*
 * Requires a string property to have exactly a given number of characters, with an attribute that
 * builds the rule from a constant length. Blank values are skipped, so an absent value never
 * triggers this rule.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ExactLengthAttribute : PropertyValidationAttribute
{
    private readonly int length;

    public ExactLengthAttribute(int length)
    {
        this.length = length;
    }

    public int Length => length;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new ExactLengthRule<T>(property, length);
    }
}

public class ExactLengthRule<T> : StringValidationRule<T>
{
    private readonly int length;

    public ExactLengthRule(Expression<Func<T, string>> expression, int length)
        : base(expression)
    {
        this.length = length;
    }

    public ExactLengthRule(PropertyInfo property, int length)
        : base(property)
    {
        this.length = length;
    }

    protected override ValidationError ValidateString(T entity, string value)
    {
        // Null, empty and whitespace-only strings give no error. Other values are not trimmed:
        // with a length of 3, "abc" passes while "abc " fails.
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (value.Length != length)
            {
                // The format arguments are the property description and the required length.
                return CreateValidationError(
                    entity, GetMessageFormatString(), PropertyDescription, length);
            }
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.LengthMustBeExactly;
    }

    public int Length => length;
}
