/*
 * Reports the errors that a supplied function collects, for example from another property or a
 * child entity, under this rule's own target property. Only each error's message is carried over;
 * the entity and property name are replaced with this rule's. No errors yields null, one error
 * yields a plain error, and several yield a composite of the copies.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;
#nullable enable
namespace Elvatra.Common.Validation
{
    /// <summary>
    /// A validation rule that repackages validation errors from some other properties
    /// as composite validation errors for the specified target property.
    /// </summary>
    /// <typeparam name="TTarget">The type of the object being validated.</typeparam>
    public class PropagateValidationErrorsRule<TTarget> : ValidationRule<TTarget>
    {
        private readonly Func<TTarget, IEnumerable<ValidationError>> getErrors;
        
        public PropagateValidationErrorsRule(PropertyInfo targetPropertyInfo, Func<TTarget, IEnumerable<ValidationError>> getErrors)
            : base(targetPropertyInfo)
        {
            Param.RequireNotNull(getErrors, nameof(getErrors));
            this.getErrors = getErrors;
        }
        
        public PropagateValidationErrorsRule(Expression<Func<TTarget, object?>> propertyGetter, Func<TTarget, IEnumerable<ValidationError>> getErrors)
            : base(propertyGetter)
        {
            Param.RequireNotNull(getErrors, nameof(getErrors));
            this.getErrors = getErrors;
        }

        public override ValidationError? Validate(TTarget entity)
        {
            var errors = getErrors(entity);
            // An IList is reused as it is, and anything else is materialized once, so the
            // function's sequence is not enumerated separately for the count and the indexing.
            var errorList = errors as IList<ValidationError> ?? errors.ToList();

            if (errorList.Count == 0)
            {
                return null;
            }

            if (errorList.Count == 1)
            {
                return CreateValidationError(entity, errorList[0]);
            }

            // For several source errors, each one is copied under the target property before being
            // wrapped in a single composite.
            return CreateCompositeValidationError(entity, errorList.Select(e => CreateValidationError(entity, e)));
        }

        private ValidationError? CreateValidationError(TTarget entity, ValidationError toCopy)
        {
            Param.RequireNotNull(toCopy, nameof(toCopy));
            // This call resolves to the base single-message overload, not the format overload, so
            // braces in a copied message are kept literally.
            return CreateValidationError(entity, toCopy.Message);
        }
    }
}
