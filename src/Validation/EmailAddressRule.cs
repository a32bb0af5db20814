/*
 * Validates that a string property holds an email address by calling
 * EmailAddressValidation.IsValidEmailAddress on the trimmed value. The attribute carries the error
 * message and passes it to the rule. The rule uses that message as the format string, with the
 * property description as its single argument.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class EmailAddressAttribute : PropertyValidationAttribute
{
    private readonly string errorMessage;

    public EmailAddressAttribute(string errorMessage)
    {
        this.errorMessage = errorMessage;
    }

    public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
    {
        return new EmailAddressRule<T>(property, errorMessage);
    }

    public string ErrorMessage => errorMessage;
}

public class EmailAddressRule<T> : StringValidationRule<T>
{
    private readonly string errorMessage;

    public EmailAddressRule(Expression<Func<T, string>> expression, string errorMessage)
        : base(expression)
    {
        // Both constructors run this check on the message, which later serves as the error's
        // format string.
        Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

        this.errorMessage = errorMessage;
    }

    public EmailAddressRule(PropertyInfo property, string errorMessage)
        : base(property)
    {
        Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

        this.errorMessage = errorMessage;
    }

    protected override ValidationError ValidateString(T entity, string value)
    {
        // Null and empty strings give no error. A value of spaces only is not skipped: it is
        // trimmed to an empty string, and that empty string is what gets checked.
        if (!string.IsNullOrEmpty(value))
        {
            if (!EmailAddressValidation.IsValidEmailAddress(value.Trim()))
            {
                return CreateValidationError(entity, errorMessage, PropertyDescription);
            }
        }

        return null;
    }
}
