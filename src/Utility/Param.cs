using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility
{
    public static partial class Param
    {
        /// <summary>
        /// CallerArgumentExpression fills paramName with the text of the argument, so callers pass
        /// only the value.
        /// </summary>
        public static void RequireNotNull<T>([ValidatedNotNull] T param, [CallerArgumentExpression("param")] string paramName = null)  {
            if (param != null)
                return;

            // The throw sits in a separate helper, which keeps this guard small enough to inline.
            ThrowArgumentNullException(paramName);
        }

        public static void RequireNotNullOrEmpty<T>([ValidatedNotNull] ICollection<T> param, [CallerArgumentExpression("param")] string paramName = null)
        {
            RequireNotNull(param, paramName);

            // An empty collection fails as an argument error, distinct from the null case.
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
    }
}
