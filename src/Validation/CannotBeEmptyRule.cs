/*
 * String rule that fails when the value is null or empty; a value of spaces only passes, unlike
 * CannotBeEmptyOrWhiteSpaceRule.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class CannotBeEmptyRule<T> : StringValidationRule<T>
    {
        public CannotBeEmptyRule(Expression<Func<T, string>> expression) : base(expression)
        {
        }

        public CannotBeEmptyRule(PropertyInfo property) : base(property)
        {
        }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription);
            }

            return null; ;
        }

        /// <summary>
        /// Virtual so subclasses can supply a different message; the result goes to
        /// CreateValidationError with PropertyDescription as its argument.
        /// </summary>
        protected virtual string GetMessageFormatString()
        {
            return Resources.CannotBeEmpty;
        }
    }
}
