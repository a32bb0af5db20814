/*
 * Adapters between Action and Func forms that use the Void type for a missing return value or
 * argument, plus small helpers for null-checked invocation, identity casts and wrapping values in
 * Nullable. Each adapter returns null for a null input and otherwise a lambda that calls the
 * input.
 */
using System;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility
{
    public static class Functional
    {
        public static Action<T> WithoutVoidReturn<T>(this Func<T, Void> func)
        {
            if (func == null)
            {
                return null;
            }
            else
            {
                return (T arg) => { func(arg); };
            }
        }

        public static Func<T> WithoutVoidArgument<T>(this Func<Void, T> func)
        {
            if (func == null)
            {
                return null;
            }
            else
            {
                return () => func(default(Void));
            }
        }

        public static Func<T, Void> WithVoidReturn<T>(this Action<T> action)
        {
            if (action == null)
            {
                return null;
            }
            else
            {
                return (T arg) => { action(arg); return default(Void); };
            }
        }

        public static void InvokeIfNotNull<T>(this Action<T> action, T argument)
        {
            if (action != null)
            {
                action(argument);
            }
        }

        /// <summary>
        /// Returns its argument unchanged; the call only fixes the static type to the inferred T.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T StaticCast<T>(this T toCast) => toCast;

        public static T? AsNullable<T>(this T toCast) where T : struct => new Nullable<T>(toCast);
    }
}
