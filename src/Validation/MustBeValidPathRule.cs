/*
 * Rejects a string property that holds a character FileUtility does not accept in a path, while a
 * null value passes. The first such character is reported through an overridable format string.
 */
using Elvatra.Common.Utility;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class MustBeValidPathRule<T> : StringValidationRule<T>
    {
        public MustBeValidPathRule(Expression<Func<T, string>> expression) : base(expression) { }
        public MustBeValidPathRule(PropertyInfo property) : base(property) { }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            if (value == null)
            {
                return null;
            }

            // FirstOrDefault stops at the first failing character, so a value with several bad
            // characters reports only the earliest one.
            var badChar = value.Cast<char?>().FirstOrDefault(c => !FileUtility.IsValidPathChar(c!.Value));
            if (badChar != null)
            {
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, badChar);
            }

            return null;
        }

        protected virtual string GetMessageFormatString()
        {
            return Resources.MustBeValidPath;
        }
    }
}
