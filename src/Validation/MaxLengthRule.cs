/*
 * Limits a string property to at most a given number of characters, with an attribute that builds
 * the rule from a constant limit. Unlike the minimum and exact length rules, this one skips only
 * null, so blank strings are measured too.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MaxLengthAttribute : PropertyValidationAttribute
{
    private readonly int maxLength;

    public MaxLengthAttribute(int maxLength)
    {
        this.maxLength = maxLength;
    }

    public int MaxLength => maxLength;

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new MaxLengthRule<T>(property, maxLength);
    }
}

public class MaxLengthRule<T> : StringValidationRule<T>
{
    private readonly int maxLength;

    public MaxLengthRule(Expression<Func<T, string>> expression, int maxLength)
        : base(expression)
    {
        this.maxLength = maxLength;
    }

    public MaxLengthRule(PropertyInfo property, int maxLength)
        : base(property)
    {
        this.maxLength = maxLength;
    }

    protected override ValidationError ValidateString(T entity, string value)
    {
        if (value != null)
        {
            // Length counts UTF-16 code units without trimming. With a limit of 3, "abcd" and four
            // spaces both fail, while an empty string passes.
            if (value.Length > maxLength)
            {
                // The format arguments are the property description and the limit.
                return CreateValidationError(
                    entity, GetMessageFormatString(), PropertyDescription, maxLength);
            }
        }

        return null;
    }

    protected virtual string GetMessageFormatString()
    {
        return Resources.CannotBeLongerThan;
    }

    public int MaxLength => maxLength;
}
