using Elvatra.Common.Utility;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class MustBeValidUriAttribute : PropertyValidationAttribute
    {
        private static readonly char[] schemesSeparator = new[] { ';' };
        private string? errorMessage;
        private string? schemes;

        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            // The ErrorMessage getter is bypassed, so a rule built from an attribute with no
            // message set gets null, and the rule constructor requires a non-empty message.
            return new MustBeValidUriRule<T>(property, errorMessage!, GetSchemesAsArray());
        }

        public string? ErrorMessage
        {
            // Reading the property falls back to the resource text, but that fallback never
            // reaches the rule.
            get => errorMessage ?? Resources.MustBeAUri;
            set => errorMessage = value;
        }

        public string? Schemes
        {
            get => schemes;
            // The setter goes through SetSchemes, which also keeps the semicolon-separated form
            // used to build the scheme array.
            set => SetSchemes(value);
        }
    }
}
