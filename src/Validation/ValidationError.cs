using Elvatra.Common.Utility;
using System.Collections;

namespace Elvatra.Common.Validation
{
    /// <summary>
    ///   <para>
    ///     Represents an error that has occurred during the validation of an object.
    ///   </para>
    ///   <para>
    ///     Use string.Empty for individual error messages that apply to the object instead of any property.
    ///   </para>
    /// </summary>
    /// <seealso cref="ValidationUtility" />
    public class ValidationError
    {
        private readonly object entity;
        private readonly string? propertyName;
        private readonly string? message;

        /// <summary>
        /// A null entity is stored as is.
        /// </summary>
        public ValidationError(object entity, string? propertyName, string? message)
        {
            this.entity = entity;
            this.propertyName = propertyName;
            this.message = message;
        }

        /// <summary>
        /// Gets the object associated with the error.
        /// </summary>
        public object Entity
        {
            get { return entity; }
        }

        /// <summary>
        /// Gets the name of the property associated with the error.
        /// </summary>
        public string? PropertyName
        {
            get { return propertyName; }
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string? Message
        {
            get { return message; }
        }
    }
    /// <summary>
    /// Allocates the backing list only when the first error is added, so a passing validation
    /// returns the shared empty array.
    /// </summary>
    internal struct ValidationErrorListBuilder
    {
        /// <summary>
        /// A shared zero-length array; callers must not try to add to Result when it is empty.
        /// </summary>
        private static readonly IList<ValidationError> empty = new ValidationError[0];
        private List<ValidationError>? errors;

        public static IList<ValidationError> Empty
        {
            get { return empty; }
        }

        public readonly IList<ValidationError> Result
        {
            get { return errors ?? empty; }
        }

        public readonly bool IsEmpty
        {
            // True until the first error is added, because the list is created lazily.
            get { return errors == null; }
        }

        public void AddIfNotNull(ValidationError? error)
        {
            if (error != null)
            {
                (errors ??= new List<ValidationError>()).Add(error);
            }
        }
    }
}
