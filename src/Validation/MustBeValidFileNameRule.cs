/*
 * Rejects a string property that contains a character FileUtility does not accept in a file name,
 * while a null value passes. The first offending character goes into the message text from
 * GetMessageFormatString, which a subclass can override.
 */
using Elvatra.Common.Utility;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class MustBeValidFileNameRule<T> : StringValidationRule<T>
    {
        public MustBeValidFileNameRule(Expression<Func<T, string>> expression) : base(expression) { }
        public MustBeValidFileNameRule(PropertyInfo property) : base(property) { }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            if (value == null)
            {
                return null;
            }

            // Casting to char? makes FirstOrDefault return null when every character passes, so
            // null here means no bad character rather than the character '\0'.
            var badChar = value.Cast<char?>().FirstOrDefault(c => !FileUtility.IsValidFileNameChar(c!.Value));
            if (badChar != null)
            {
                // string.Format receives the property description as {0} and the offending
                // character as {1}.
                return CreateValidationError(entity, GetMessageFormatString(), PropertyDescription, badChar);
            }

            return null;
        }

        protected virtual string GetMessageFormatString()
        {
            return Resources.MustBeValidFileName;
        }
    }
}
