using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Elvatra.Common.Utility
{
    public static partial class ExpressionExtensions
    {
        /// <summary>
        /// Sentinel returned by the fast path when it cannot evaluate; compared by reference, so it
        /// can never collide with a real result, including null.
        /// </summary>
        private static readonly object CouldNotEvaluate = new object();

        /// <summary>
        /// Visitors hold no per-call state beyond their constructor flag, so a single shared
        /// instance of each is reused across calls.
        /// </summary>
        private static readonly BetaReductionExpressionVisitor betaReductionExpressionVisitor = new BetaReductionExpressionVisitor();
        private static readonly RemovePseudoInvokeExpressionVisitor removePseudoInvokeExpressionVisitor = new RemovePseudoInvokeExpressionVisitor(betaReduce: false);
        private static readonly RemovePseudoInvokeExpressionVisitor removePseudoInvokeAndBetaReduceExpressionVisitor = new RemovePseudoInvokeExpressionVisitor(betaReduce: true);

        /// <summary>
        /// Evaluates a parameterless lambda expression and casts the boxed result back to TResult.
        /// </summary>
        public static TResult Evaluate<TResult>(this Expression<Func<TResult>> funcExpression)
        {
            // Calls the private overload with the expression as the only argument.
            return (TResult)Evaluate((Expression)funcExpression);
        }

        public static TResult Evaluate<T, TResult>(this Expression<Func<T, TResult>> funcExpression, T arg1)
        {
            // Arguments are boxed into an object array in parameter order; this order must match
            // funcExpression.Parameters.
            return (TResult)Evaluate(funcExpression, new object[] { arg1 });
        }

        public static TResult Evaluate<T1, T2, TResult>(this Expression<Func<T1, T2, TResult>> funcExpression, T1 arg1, T2 arg2)
        {
            return (TResult)Evaluate(funcExpression, new object[] { arg1, arg2 });
        }

        public static TResult Evaluate<T1, T2, T3, TResult>(this Expression<Func<T1, T2, T3, TResult>> funcExpression, T1 arg1, T2 arg2, T3 arg3)
        {
            return (TResult)Evaluate(funcExpression, new object[] { arg1, arg2, arg3 });
        }

        /// <summary>
        /// Tries the cheap evaluation first and falls back to the slow one only when the fast path
        /// reports the sentinel rather than throwing.
        /// </summary>
        private static object Evaluate(this Expression expression, object[] args)
        {
            Param.RequireNotNull(expression, nameof(expression));

            try
            {
                object result = FastEvaluateNoThrow(expression, args);
                if (result != CouldNotEvaluate)
                {
                    return result;
                }

                return SlowEvaluate(expression, args);
            }
            catch (Exception ex)
            {
                // Any failure from either path is rethrown wrapped, so callers see the expression
                // that failed.
                throw WrapException(ex, expression);
            }
        }

        /// <summary>
        /// Rebuilds the query through its own provider so the rewritten tree stays a query of that
        /// provider rather than becoming in-memory.
        /// </summary>
        public static IQueryable<T> ApplyVisitor<T>(this IQueryable<T> query, ExpressionVisitor visitor)
        {
            Param.RequireNotNull(query, nameof(query));
            Param.RequireNotNull(visitor, nameof(visitor));

            return query.Provider.CreateQuery<T>(visitor.Visit(query.Expression));
        }

        /// <summary>
        /// Marker for use inside expression trees only; calling it directly always throws, and
        /// RemovePseudoInvoke rewrites the calls away before execution.
        /// </summary>
        public static TResult PseudoInvoke<TResult>(this Expression<Func<TResult>> exp)
        {
            throw new NotSupportedException();
        }

        public static TResult PseudoInvoke<T, TResult>(this Expression<Func<T, TResult>> exp, T arg)
        {
            throw new NotSupportedException();
        }

        public static TResult PseudoInvoke<T1, T2, TResult>(this Expression<Func<T1, T2, TResult>> exp, T1 arg1, T2 arg2)
        {
            throw new NotSupportedException();
        }

        public static TResult PseudoInvoke<T1, T2, T3, TResult>(this Expression<Func<T1, T2, T3, TResult>> exp, T1 arg1, T2 arg2, T3 arg3)
        {
            throw new NotSupportedException();
        }

        public static TResult PseudoInvoke<T1, T2, T3, T4, TResult>(this Expression<Func<T1, T2, T3, T4, TResult>> exp, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same as RemovePseudoInvoke(expression, false): pseudo-invocations are removed without
        /// beta reduction.
        /// </summary>
        public static Expression<T> RemovePseudoInvoke<T>(this Expression<T> expression)
        {
            return RemovePseudoInvoke(expression, false);
        }

        public static Expression<T> RemovePseudoInvoke<T>(this Expression<T> expression, bool betaReduce)
        {
            return (Expression<T>)RemovePseudoInvoke((Expression)expression, betaReduce);
        }

        public static IQueryable<T> RemovePseudoInvoke<T>(this IQueryable<T> query)
        {
            return RemovePseudoInvoke(query, false);
        }

        public static IQueryable<T> RemovePseudoInvoke<T>(this IQueryable<T> query, bool betaReduce)
        {
            Param.RequireNotNull(query, nameof(query));

            return query.ApplyVisitor(GetRemovePseudoInvokeExpressionVisitor(betaReduce));
        }

        public static Expression<T> BetaReduce<T>(this Expression<T> expression)
        {
            return (Expression<T>)BetaReduce((Expression)expression);
        }

        public static IQueryable<T> BetaReduce<T>(this IQueryable<T> query)
        {
            return query.ApplyVisitor(betaReductionExpressionVisitor);
        }

        public static Expression<Func<T, TResult>> Combine<T, TResultBase, TResult>(this Expression<Func<T, TResultBase>> first, Expression<Func<T, TResult>> second)
            where TResult : TResultBase
        {
            Param.RequireNotNull(first, nameof(first));
            Param.RequireNotNull(second, nameof(second));

            // The shared parameter takes the first lambda's parameter name; both bodies are
            // rebound to it so the merged lambda has one parameter.
            ParameterExpression parameter = Expression.Parameter(typeof(T), first.Parameters[0].Name);

            // Both bodies must be object initializers; any other body shape throws
            // InvalidCastException here.
            MemberInitExpression firstBody = (MemberInitExpression)ReplaceParameter(first.Body, first.Parameters[0], parameter);
            MemberInitExpression secondBody = (MemberInitExpression)ReplaceParameter(second.Body, second.Parameters[0], parameter);

            List<MemberBinding> bindings = firstBody.Bindings.Concat(secondBody.Bindings).ToList();
            ThrowIfHasDuplicateBindings(bindings);

            // The constructor call comes from the second body, so the result is built as TResult
            // while the first body's bindings still apply because TResult derives from
            // TResultBase.
            MemberInitExpression memberInitExpression = Expression.MemberInit(secondBody.NewExpression, bindings);
            return Expression.Lambda<Func<T, TResult>>(memberInitExpression, parameter);
        }

        /// <summary>
        /// Matches by member name only, so two bindings of the same name from different declaring
        /// types are also rejected.
        /// </summary>
        private static void ThrowIfHasDuplicateBindings(List<MemberBinding> bindings)
        {
            Param.RequireNotNull(bindings, nameof(bindings));

            var set = new HashSet<string>();
            foreach (MemberBinding binding in bindings)
            {
                if (!set.Add(binding.Member.Name))
                {
                    throw new InvalidOperationException("Duplicate expression member binding: " + binding.Member.Name);
                }
            }
        }

        private sealed partial class RemovePseudoInvokeExpressionVisitor : ExpressionVisitor
        {
            private readonly bool betaReduce;
        }

        private sealed partial class ReplaceParameterVisitor : ExpressionVisitor
        {
            private readonly ParameterExpression original;
            private readonly Expression replacement;
        }

        private sealed partial class ReplaceParametersVisitor : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, Expression> mapping;
        }

        /// <summary>
        /// Projects on the query side before summing, so the selector is translated by the provider
        /// and not run in memory.
        /// </summary>
        public static decimal SafeSum<T>(this IQueryable<T> items, Expression<Func<T, decimal>> selector)
        {
            return items.Select(selector).SafeSum();
        }

        public static double SafeSum<T>(this IQueryable<T> items, Expression<Func<T, double>> selector)
        {
            return items.Select(selector).SafeSum();
        }

        public static int SafeSum<T>(this IQueryable<T> items, Expression<Func<T, int>> selector)
        {
            return items.Select(selector).SafeSum();
        }

        public static long SafeSum<T>(this IQueryable<T> items, Expression<Func<T, long>> selector)
        {
            return items.Select(selector).SafeSum();
        }

        public static float SafeSum<T>(this IQueryable<T> items, Expression<Func<T, float>> selector)
        {
            return items.Select(selector).SafeSum();
        }

        /// <summary>
        /// Returns a nullable result so an empty sequence can yield null instead of throwing.
        /// </summary>
        public static decimal? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, decimal>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static double? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, double>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static int? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, int>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static long? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, long>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static float? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, float>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static DateTime? SafeMax<T>(this IQueryable<T> items, Expression<Func<T, DateTime>> selector)
        {
            return items.Select(selector).SafeMax();
        }

        public static decimal? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, decimal>> selector)
        {
            return items.Select(selector).SafeMin();
        }

        public static double? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, double>> selector)
        {
            return items.Select(selector).SafeMin();
        }

        public static int? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, int>> selector)
        {
            return items.Select(selector).SafeMin();
        }

        public static long? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, long>> selector)
        {
            return items.Select(selector).SafeMin();
        }

        public static float? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, float>> selector)
        {
            return items.Select(selector).SafeMin();
        }

        public static DateTime? SafeMin<T>(this IQueryable<T> items, Expression<Func<T, DateTime>> selector)
        {
            return items.Select(selector).SafeMin();
        }
    }
}
