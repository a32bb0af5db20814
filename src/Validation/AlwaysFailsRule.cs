/*
 * Rule whose Validate ignores the entity's values and returns an error built from the fixed
 * message on every call; both constructors identify the property, by lambda or by PropertyInfo,
 * through the base class.
 */
using System.Linq.Expressions;
using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// A validation rule for test purposes
    /// </summary>
    internal class AlwaysFailsRule<T> : ValidationRule<T>
    {
        private readonly string message;

        public AlwaysFailsRule(Expression<Func<T, object>> expression, string message)
            : base(expression)
        {
            // Every error carries this text, so a null or empty message is refused.
            Param.RequireNotNullOrEmpty(message, "message");

            this.message = message;
        }

        public AlwaysFailsRule(PropertyInfo property, string message)
            : base(property)
        {
            Param.RequireNotNullOrEmpty(message, "message");

            this.message = message;
        }

        public override ValidationError? Validate(T entity)
        {
            return CreateValidationError(entity, message);
        }
    }
}
