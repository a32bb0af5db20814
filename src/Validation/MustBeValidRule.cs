/*
 * Validates a property's value as an object in its own right, using the validator for the value's
 * runtime type. Any errors it reports are folded into one composite error under this rule's
 * property. A null value, or one with no errors, passes.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Validation
{
    public class MustBeValidRule<T> : ValidationRule<T>
    {
        private readonly Func<T, object?> getter;

        public MustBeValidRule(Expression<Func<T, object?>> expression) : base(expression)
        {
            Param.RequireNotNull(expression, nameof(expression));

            // The expression is compiled once here, so each Validate call only invokes the
            // delegate.
            getter = expression.Compile();
        }

        public MustBeValidRule(PropertyInfo property) : base(property)
        {
            getter = CreateGetter<object>(property);
        }

        public override ValidationError? Validate(T entity)
        {
            Param.RequireNotNull(entity, nameof(entity));

            var value = getter(entity);
            if (value == null)
            {
                return null;
            }

            // ToList runs the nested validation once and supplies the count. AsReadOnly then
            // selects the ReadOnlyCollection overload of CreateCompositeValidationError.
            var errors = ValidationUtility.GetErrors(value).ToList();
            if (errors.Count == 0)
            {
                return null;
            }

            return CreateCompositeValidationError(entity, errors.AsReadOnly());
        }
    }
}
