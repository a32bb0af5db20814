/*
 * Attribute that marks a property with the name of another property whose validation it affects;
 * it may be applied several times and is inherited.
 */
namespace Elvatra.Common.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public sealed class AffectsValidationOfAttribute : Attribute
    {
        private readonly string affectedPropertyName;

        public AffectsValidationOfAttribute(string affectedPropertyName)
        {
            this.affectedPropertyName = affectedPropertyName;
        }

        public string AffectedPropertyName => affectedPropertyName;
    }
}
