using System.Collections.ObjectModel;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Represents a validation error that contains multiple validation errors.
    /// </summary>
    public class CompositeValidationError : ValidationError
    {
        /// <summary>
        /// Read-only, so callers cannot add or remove nested errors.
        /// </summary>
        private readonly ReadOnlyCollection<ValidationError> errors;

        public IList<ValidationError> Errors => errors;
    }
}
