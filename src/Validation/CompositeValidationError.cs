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

        /// <summary>
        /// The message is the nested messages, one a line.
        /// </summary>
        public CompositeValidationError(object entity, string? propertyName, IEnumerable<ValidationError> errors)
            : this(entity, propertyName, errors as ReadOnlyCollection<ValidationError> ?? errors.ToList().AsReadOnly())
        {
        }

        public CompositeValidationError(object entity, string? propertyName, ReadOnlyCollection<ValidationError> errors)
            : base(entity, propertyName, string.Join(Environment.NewLine, errors.Select(error => error.Message)))
        {
            this.errors = errors;
        }

        public IList<ValidationError> Errors => errors;
    }
}
