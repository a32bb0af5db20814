/*
 * Base for rules that check one string property. It builds a getter once, from either the
 * expression or the PropertyInfo, and each Validate reads the value and passes it, possibly null,
 * to the subclass's ValidateString.
 */
using Elvatra.Common.Utility;
using System.Linq.Expressions;
using System.Reflection;
#nullable enable
namespace Elvatra.Common.Validation
{
    public abstract class StringValidationRule<T> : ValidationRule<T>
    {
        private readonly Func<T, string?> getter;

        protected abstract ValidationError? ValidateString(T entity, string? value);

        protected StringValidationRule(Expression<Func<T, string?>> expression) : base(expression)
        {
            Param.RequireNotNull(expression, nameof(expression));

            getter = expression.Compile();
        }

        protected StringValidationRule(PropertyInfo property) : base(property)
        {
            // CreateGetter<string> throws if the property's type cannot be read as string.
            getter = CreateGetter<string>(property);
        }

        public override ValidationError? Validate(T entity)
        {
            Param.RequireNotNull(entity, nameof(entity));

            var value = getter(entity);
            // No null check happens on the value, so each subclass decides whether null passes.
            return ValidateString(entity, value);
        }
    }
}
