/*
 * Accepts a null or empty string, or an absolute URI whose scheme is in the configured list, and
 * an empty or null list allows any scheme. Any other value, whether relative or unparsable, yields
 * one error built from the stored message.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class MustBeValidUriRule<T> : StringValidationRule<T>
    {
        private readonly string errorMessage;
        private readonly string[] schemes;

        public MustBeValidUriRule(Expression<Func<T, string>> expression, string errorMessage, string[] schemes)
            : base(expression)
        {
            // The message is later used as a format string, with the property description as {0}.
            Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

            this.errorMessage = errorMessage;
            this.schemes = schemes;
        }

        public MustBeValidUriRule(PropertyInfo property, string errorMessage, string[] schemes)
            : base(property)
        {
            Param.RequireNotNullOrEmpty(errorMessage, nameof(errorMessage));

            this.errorMessage = errorMessage;
            this.schemes = schemes;
        }

        protected override ValidationError? ValidateString(T entity, string? value)
        {
            // Uri missing is fine; that's the job of the MustBeSelected rule
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                // Contains compares each scheme with exact ordinal equality against Uri.Scheme,
                // which is lower-case. For a value such as mailto:x, the string compared is
                // "mailto".
                if (schemes == null || schemes.Length == 0 || schemes.Contains(uri.Scheme))
                {
                    return null;
                }
            }

            // A parse failure and a disallowed scheme both end here with the same message.
            return CreateValidationError(entity, errorMessage, PropertyDescription);
        }
    }
}
