/*
 * Declares, on the affected property, the name of another property whose change may alter its
 * validity. Validator<T> turns each use into a changing-to-affected pair, and the attribute can be
 * applied several times.
 */
namespace Elvatra.Common.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public sealed class ValidationAffectedByAttribute : Attribute
    {
        private readonly string affectedByPropertyName;

        public ValidationAffectedByAttribute(string affectedByPropertyName)
        {
            this.affectedByPropertyName = affectedByPropertyName;
        }

        public string AffectedByPropertyName
        {
            get { return affectedByPropertyName; }
        }
    }
}
