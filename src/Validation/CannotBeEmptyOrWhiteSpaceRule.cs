/*
 * String rule that fails when the value is null, empty or whitespace only, reporting the property
 * description through the message from GetMessageFormatString.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class CannotBeEmptyOrWhiteSpaceRule<T> : StringValidationRule<T>
    {
        public CannotBeEmptyOrWhiteSpaceRule(Expression<Func<T, string>> expression) : base(expression)
        {
        }

        public CannotBeEmptyOrWhiteSpaceRule(PropertyInfo property) : base(property)
        {
        }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            // IsNullOrWhiteSpace makes null fail too; a value of two spaces fails here while it
            // would pass CannotBeEmptyRule.
            if (String.IsNullOrWhiteSpace(value))
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription);
            }

            return null;
        }

        protected virtual string GetMessageFormatString()
        {
            return Resources.CannotBeEmpty;
        }
    }
}
