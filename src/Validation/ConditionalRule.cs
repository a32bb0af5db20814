using Elvatra.Common.Utility;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// A validation rule with an associated condition to state whether the rule should be checked.
    /// </summary>
    public class ConditionalRule<T> : ValidationRule<T>
    {
        private readonly Func<T, bool> condition;
        private readonly ValidationRule<T> rule;

        /// <summary>
        /// Takes name and description from the wrapped rule; the null-conditional lets the null
        /// check below report the real argument.
        /// </summary>
        public ConditionalRule(Func<T, bool> condition, ValidationRule<T> rule) : base(rule?.PropertyName, rule?.PropertyDescription)
        {
            Param.RequireNotNull(condition, "condition");
            Param.RequireNotNull(rule, "rule");

            this.condition = condition;
            this.rule = rule;
        }

        public override ValidationError? Validate(T entity)
        {
            // When the condition is false the wrapped rule is never run.
            if (!condition(entity))
            {
                return null;
            }

            // Only if the condition is met, should the results from validation be returned.
            return rule.Validate(entity);
        }
    }
}
