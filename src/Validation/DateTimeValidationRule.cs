/*
 * Base for date rules: a getter is built once, from a compiled lambda or a PropertyInfo, and
 * Validate reads the nullable value through it and passes entity and value to ValidateDateTime.
 */
using System.Linq.Expressions;
using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Validation
{
    public abstract class DateTimeValidationRule<T> : ValidationRule<T>
    {
        private readonly Func<T, DateTime?> getter;

        protected DateTimeValidationRule(Expression<Func<T, DateTime?>> expression) : base(expression)
        {
            Param.RequireNotNull(expression, "expression");
            // Compiling here, once per rule, means each Validate call is a plain delegate
            // invocation.
            getter = expression.Compile();
        }

        protected DateTimeValidationRule(PropertyInfo property) : base(property)
        {
            getter = CreateGetter<DateTime?>(property);
        }

        public override ValidationError? Validate(T entity)
        {
            Param.RequireNotNull(entity, "entity");

            DateTime? value = getter(entity);
            return ValidateDateTime(entity, value);
        }

        protected abstract ValidationError? ValidateDateTime(T entity, DateTime? value);
    }
}
