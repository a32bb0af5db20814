/*
 * Attribute that builds its Regex once, when the attribute instance is created, and hands that
 * same Regex and message to each MustMatchRegexRule it creates. Its read-only properties report
 * the pattern and options back from the Regex.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elvatra.Common.Validation
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MustMatchRegexAttribute : PropertyValidationAttribute
    {
        private readonly Regex regex;
        private readonly string errorMessage;

        public MustMatchRegexAttribute(string regexPattern, string errorMessage)
            : this(regexPattern, RegexOptions.None, errorMessage)
        {
        }

        public MustMatchRegexAttribute(string regexPattern, RegexOptions regexOptions, string errorMessage)
        {
            // An invalid pattern throws here, when the attribute is instantiated through
            // reflection, before any rule exists.
            this.regex = new Regex(regexPattern, regexOptions);
            this.errorMessage = errorMessage;
        }

        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property)
        {
            return new MustMatchRegexRule<T>(property, regex, errorMessage);
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        public RegexOptions RegexOptions
        {
            get { return regex.Options; }
        }

        public string RegexPattern
        {
            // Regex.ToString returns the pattern the Regex was constructed with.
            get { return regex.ToString(); }
        }
    }
}
