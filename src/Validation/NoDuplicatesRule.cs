using Elvatra.Common.Utility;
using System.Linq.Expressions;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// Abstract class for duplicate checking rules. These rules check a root object for duplicates
    /// in one of its child properties.
    /// </summary>
    /// <typeparam name="T1">The type of the root object.</typeparam>
    /// <typeparam name="T2">The type of the child objects that may contain duplicates.</typeparam>
    public abstract class NoDuplicatesRule<T1, T2> : ValidationRule<T1>
    {
        private readonly Func<T1, IEnumerable<T2>?> getter;
        private readonly Func<T2, string?> subGetter;
        private readonly IEqualityComparer<string> comparer;
        /// <summary>
        /// Receives every duplicated key found, so one error can list them all.
        /// </summary>
        protected abstract ValidationError? CreateValidationError(T1 entity, IList<string> duplicates);

        protected NoDuplicatesRule(
            Expression<Func<T1, IEnumerable<T2>?>> expression,
            Func<T2, string?> subGetter)
            : this(expression, subGetter, StringComparer.OrdinalIgnoreCase)
        {
        }

        protected NoDuplicatesRule(
            Expression<Func<T1, IEnumerable<T2>?>> expression,
            Func<T2, string?> subGetter,
            IEqualityComparer<string> comparer)
            :base(expression)
        {
            Param.RequireNotNull(expression, nameof(expression));
            Param.RequireNotNull(subGetter, nameof(subGetter));

            this.getter = expression.Compile();
            this.subGetter = subGetter;
            // The comparer is not null-checked; a null here fails only when Validate runs.
            this.comparer = comparer;
        }

        public override ValidationError? Validate(T1 entity)
        {
            Param.RequireNotNull(entity, nameof(entity));

            var value = getter(entity);
            // A null collection passes; an empty one yields no duplicates and also passes.
            if (value == null)
            {
                return null;
            }

            // Keys may be null; how null keys are grouped depends on GetDuplicates and the
            // comparer.
            var stringsValue = value.Select(subGetter);
            var duplicates = stringsValue.GetDuplicates(comparer).ToList();

            if (duplicates.Count == 0)
            {
                return null;
            }

            return CreateValidationError(entity, duplicates);
        }
    }
}
