/*
 * Argument guard helpers that throw the standard argument exceptions. CallerArgumentExpression
 * fills paramName with the caller's argument text, so Param.RequireNotNull(source) reports
 * "source" without the caller naming it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility
{
    public static partial class Param
    {
        /// <summary>
        /// For a non-nullable value type the null test is always true, so nothing is ever thrown.
        /// </summary>
        public static void RequireNotNull<T>([ValidatedNotNull] T param, [CallerArgumentExpression("param")] string paramName = null)  {
            if (param != null)
                return;

            ThrowArgumentNullException(paramName);
        }

        /// <summary>
        /// Null throws ArgumentNullException and an empty collection throws ArgumentException, both
        /// under the same parameter name.
        /// </summary>
        public static void RequireNotNullOrEmpty<T>([ValidatedNotNull] ICollection<T> param, [CallerArgumentExpression("param")] string paramName = null)
        {
            RequireNotNull(param, paramName);

            if (param.Count > 0)
                return;

            ThrowCannotBeEmptyArgumentException(paramName);
        }

        public static void RequireNotNullOrEmpty<T>([ValidatedNotNull] T[] param, [CallerArgumentExpression("param")] string paramName = null)
        {
            RequireNotNull(param, paramName);

            if (param.Length > 0)
                return;

            ThrowCannotBeEmptyArgumentException(paramName);
        }

        public static void RequireNotNullOrEmpty([ValidatedNotNull] string param, [CallerArgumentExpression("param")] string paramName = null)
        {
            RequireNotNull(param, paramName);

            if (param.Length > 0)
                return;

            ThrowCannotBeEmptyArgumentException(paramName);
        }

        public static void RequireGreaterThanZero(int param, [CallerArgumentExpression("param")] string paramName = null)
        {
            // Zero and negative values throw ArgumentOutOfRangeException, which carries the
            // rejected value.
            if (param <= 0)
                throw new ArgumentOutOfRangeException(paramName, param, "Value must be greater than zero.");
        }

        public static void RequireGreaterThanOrEqualToZero(int param, [CallerArgumentExpression("param")] string paramName = null)
        {
            // Only negative values throw; zero passes.
            if (param < 0)
                throw new ArgumentOutOfRangeException(paramName, param, "Value must be greater than or equal to zero.");
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static void RequireInRange<T>(T param, string paramName, T minimum, T maximum) where T : IComparable<T>
        {
            // With bounds 1 and 5, the value 5 passes and 6 fails. Unlike the other checks,
            // paramName must be passed explicitly here.
            if (param.CompareTo(minimum) < 0 || param.CompareTo(maximum) > 0)
                throw new ArgumentOutOfRangeException(paramName, param, $"Value must be between {minimum} and {maximum}.");
        }

        /// <summary>
        /// DoesNotReturn tells nullable analysis that code after a call to this helper is
        /// unreachable.
        /// </summary>
        [DoesNotReturn]
        static void ThrowArgumentNullException(string paramName)
        {
            throw new ArgumentNullException(paramName);
        }

        [DoesNotReturn]
        static void ThrowCannotBeEmptyArgumentException(string paramName)
        {
            throw new ArgumentException("Value cannot be empty.", paramName);
        }
    }
}
