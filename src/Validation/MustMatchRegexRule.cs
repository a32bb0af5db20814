using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elvatra.Common.Validation
{
    public class MustMatchRegexRule<T> : StringValidationRule<T>
    {
        private readonly Regex regex;
        private readonly string errorMessage;

        public MustMatchRegexRule(Expression<Func<T, string>> expression, Regex regex, string errorMessage)
            : base(expression)
        {
            Param.RequireNotNull(regex, nameof(regex));
            // The message must be non-empty because it is formatted with the property description
            // when the match fails.
            Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

            this.regex = regex;
            this.errorMessage = errorMessage;
        }

        public MustMatchRegexRule(PropertyInfo property, Regex regex, string errorMessage)
            : base(property)
        {
            Param.RequireNotNull(regex, nameof(regex));
            Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

            this.regex = regex;
            this.errorMessage = errorMessage;
        }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            // Transform null to string.Empty - this lets regexes match empty properties
            // instead of just skipping them in cases where they might prefer to return
            // an error for an empty value.
            value ??= string.Empty;

            // IsMatch succeeds on a match anywhere in the value unless the pattern is anchored, so
            // "a1" matches "\d".
            if (regex.IsMatch(value))
            {
                return null;
            }

            return CreateValidationError(entity, errorMessage, PropertyDescription);
        }
    }
}
