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
            // The ErrorMessage getter supplies the resource text when no message is set.
            return new MustBeValidUriRule<T>(property, ErrorMessage!, GetSchemesAsArray());
        }

        public string? ErrorMessage
        {
            // Reading the property falls back to the resource text.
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

        private void SetSchemes(string? value)
        {
            schemes = value;
        }

        /// <summary>
        /// The schemes split on ';'; none means any scheme.
        /// </summary>
        private string[] GetSchemesAsArray()
        {
            return schemes?.Split(schemesSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        }
    }
}
