/*
 * Evaluates expression trees to values, rewrites them by inlining lambdas, merges
 * member-initialization lambdas, and offers aggregate helpers for queries. Evaluate first tries a
 * reflection-only fast path. That path returns the CouldNotEvaluate sentinel for any shape it
 * cannot handle. Evaluate then falls back to compiling, and wraps any failure in an
 * InvalidOperationException that names the expression. PseudoInvoke marker calls inside expression
 * trees are replaced by RemovePseudoInvokeExpressionVisitor with either an invocation or the
 * inlined lambda body, and BetaReductionExpressionVisitor inlines invocations of lambdas. Both
 * visitors use GetLambda to find the target and Inline to substitute the arguments, and their
 * instances are static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Elvatra.Common.Utility
{
    public static partial class ExpressionExtensions
    {
        /// <summary>
        /// Sentinel distinct from every possible result, so the fast path can report failure while
        /// null stays a valid evaluated value.
        /// </summary>
        private static readonly object CouldNotEvaluate = new object();

        /// <summary>
        /// Shared across all calls; these visitors hold no state besides the readonly flag set in
        /// their constructor.
        /// </summary>
        private static readonly BetaReductionExpressionVisitor betaReductionExpressionVisitor = new BetaReductionExpressionVisitor();
        /// <summary>
        /// One prebuilt instance per betaReduce value, chosen by
        /// GetRemovePseudoInvokeExpressionVisitor.
        /// </summary>
        private static readonly RemovePseudoInvokeExpressionVisitor removePseudoInvokeExpressionVisitor = new RemovePseudoInvokeExpressionVisitor(betaReduce: false);
        private static readonly RemovePseudoInvokeExpressionVisitor removePseudoInvokeAndBetaReduceExpressionVisitor = new RemovePseudoInvokeExpressionVisitor(betaReduce: true);

        public static TResult Evaluate<TResult>(this Expression<Func<TResult>> funcExpression)
        {
            // The cast selects the object-returning overload with an empty argument array, so the
            // parameterless lambda is called rather than returned.
            return (TResult)Evaluate((Expression)funcExpression);
        }

        public static TResult Evaluate<T, TResult>(this Expression<Func<T, TResult>> funcExpression, T arg1)
        {
            // Arguments are matched to the lambda's parameters by position, so the array order
            // must follow the parameter order.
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
        /// Evaluates an expression with no free parameters; a parameterless lambda gives the result of invoking it.
        /// </summary>
        public static object Evaluate(this Expression expression)
        {
            // A lambda that has parameters fails the count check in both paths, so SlowEvaluate
            // wraps it and the result is a compiled delegate, not a call result.
            return Evaluate(expression, Array.Empty<object>());
        }

        private static object Evaluate(this Expression expression, object[] args)
        {
            Param.RequireNotNull(expression, nameof(expression));

            try
            {
                // Only the sentinel sends the expression on to compilation, so a fast result of
                // null is returned as is.
                object result = FastEvaluateNoThrow(expression, args);
                if (result != CouldNotEvaluate)
                {
                    return result;
                }

                return SlowEvaluate(expression, args);
            }
            catch (Exception ex)
            {
                // Covers failures from reflection, from compilation and from the invoked code
                // alike; the original exception is kept as the inner one.
                throw WrapException(ex, expression);
            }
        }

        /// <summary>
        /// Handles constants, fields and properties of constants or closures, and lambdas whose body is
        /// one of those or a parameter, without compiling. Returns CouldNotEvaluate for any other shape.
        /// </summary>
        private static object FastEvaluateNoThrow(Expression expression, object[] args)
        {
            if (expression is LambdaExpression lambda)
            {
                // Evaluating a lambda means calling it, so its parameter count must match the
                // arguments; otherwise SlowEvaluate decides.
                if (lambda.Parameters.Count != args.Length)
                {
                    return CouldNotEvaluate;
                }

                // Example: (a, b) => b with args {1, 2} finds b at index 1 and returns 2. A
                // parameter not declared by this lambda gives index -1 and the sentinel.
                if (lambda.Body is ParameterExpression parameter)
                {
                    int index = lambda.Parameters.IndexOf(parameter);
                    return index >= 0 ? args[index] : CouldNotEvaluate;
                }

                // A body that is itself a lambda is the result, not a call: the slow path builds it.
                return lambda.Body is LambdaExpression ? CouldNotEvaluate : FastEvaluateNoThrow(lambda.Body, Array.Empty<object>());
            }

            // Bodies arrive here with no arguments, so any remaining parameter reference reaches
            // the default case and is compiled: x => x.Name goes to the slow path, while () =>
            // captured.Name is read by reflection.
            switch (expression)
            {
                case ConstantExpression constant:
                    return constant.Value;

                // Handles static members, which have no target, and instance members whose target
                // itself evaluates here, such as a field of the closure constant behind a captured
                // variable.
                case MemberExpression member:
                    object instance = null;
                    if (member.Expression != null)
                    {
                        instance = FastEvaluateNoThrow(member.Expression, args);
                        // A null target is not read by reflection; the compiled slow path performs
                        // the access instead, and Evaluate wraps any error it raises.
                        if (instance == CouldNotEvaluate || instance == null)
                        {
                            return CouldNotEvaluate;
                        }
                    }

                    switch (member.Member)
                    {
                        case System.Reflection.FieldInfo field:
                            return field.GetValue(instance);
                        // Only fields and non-indexed properties are read; every other member kind
                        // returns the sentinel.
                        case System.Reflection.PropertyInfo property when property.GetIndexParameters().Length == 0:
                            return property.GetValue(instance);
                    }

                    return CouldNotEvaluate;

                default:
                    return CouldNotEvaluate;
            }
        }

        private static object SlowEvaluate(Expression expression, object[] args)
        {
            // A lambda with a matching parameter count is compiled and called with args. Anything
            // else is wrapped in a parameterless lambda, so the result is the expression's own
            // value, which for a lambda is a delegate.
            if (expression is LambdaExpression lambda && lambda.Parameters.Count == args.Length)
            {
                // DynamicInvoke reports exceptions from the called code inside a
                // TargetInvocationException, which WrapException unwraps.
                return lambda.Compile().DynamicInvoke(args);
            }

            return Expression.Lambda(expression).Compile().DynamicInvoke();
        }

        private static Exception WrapException(Exception exception, Expression expression)
        {
            // Only one level is removed; the inner exception becomes the cause of the new
            // exception.
            if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            return new InvalidOperationException("Could not evaluate expression: " + expression, exception);
        }

        public static IQueryable<T> ApplyVisitor<T>(this IQueryable<T> query, ExpressionVisitor visitor)
        {
            Param.RequireNotNull(query, nameof(query));
            Param.RequireNotNull(visitor, nameof(visitor));

            // The provider builds a new query from the rewritten tree; the input query keeps its
            // own expression.
            return query.Provider.CreateQuery<T>(visitor.Visit(query.Expression));
        }

        /// <summary>
        /// Marker calls meant for use inside expression trees; running them directly throws. The
        /// visitor matches any method of this class with this name and replaces the call.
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

        public static Expression<T> RemovePseudoInvoke<T>(this Expression<T> expression)
        {
            // Keeps an invocation node rather than inlining the lambda body.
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

            // Rewrites the query's tree through the provider, as ApplyVisitor does for any
            // visitor.
            return query.ApplyVisitor(GetRemovePseudoInvokeExpressionVisitor(betaReduce));
        }

        public static Expression RemovePseudoInvoke(this Expression expression, bool betaReduce)
        {
            Param.RequireNotNull(expression, nameof(expression));

            return GetRemovePseudoInvokeExpressionVisitor(betaReduce).Visit(expression);
        }

        private static ExpressionVisitor GetRemovePseudoInvokeExpressionVisitor(bool betaReduce)
        {
            return betaReduce ? removePseudoInvokeAndBetaReduceExpressionVisitor : removePseudoInvokeExpressionVisitor;
        }

        public static Expression BetaReduce(this Expression expression)
        {
            Param.RequireNotNull(expression, nameof(expression));

            // Inlines each invocation whose target resolves to a lambda; for example, invoking x
            // => x + 1 with y becomes y + 1.
            return betaReductionExpressionVisitor.Visit(expression);
        }

        public static Expression<T> BetaReduce<T>(this Expression<T> expression)
        {
            return (Expression<T>)BetaReduce((Expression)expression);
        }

        public static IQueryable<T> BetaReduce<T>(this IQueryable<T> query)
        {
            return query.ApplyVisitor(betaReductionExpressionVisitor);
        }

        /// <summary>
        /// Example: first p =&gt; new Base { A = p.X } and second q =&gt; new Derived { B = q.Y }
        /// give p =&gt; new Derived { A = p.X, B = p.Y }. Both bodies must be member-init
        /// expressions, or the casts throw InvalidCastException. The constraint TResult :
        /// TResultBase lets bindings to base members sit on the derived type.
        /// </summary>
        public static Expression<Func<T, TResult>> Combine<T, TResultBase, TResult>(this Expression<Func<T, TResultBase>> first, Expression<Func<T, TResult>> second)
            where TResult : TResultBase
        {
            Param.RequireNotNull(first, nameof(first));
            Param.RequireNotNull(second, nameof(second));

            // A fresh parameter replaces both originals, so the merged body refers to one
            // parameter; it takes the first lambda's name.
            ParameterExpression parameter = Expression.Parameter(typeof(T), first.Parameters[0].Name);

            MemberInitExpression firstBody = (MemberInitExpression)ReplaceParameter(first.Body, first.Parameters[0], parameter);
            MemberInitExpression secondBody = (MemberInitExpression)ReplaceParameter(second.Body, second.Parameters[0], parameter);

            List<MemberBinding> bindings = firstBody.Bindings.Concat(secondBody.Bindings).ToList();
            ThrowIfHasDuplicateBindings(bindings);

            // The second lambda's constructor call is kept, so the result builds a TResult; the
            // first lambda's constructor is dropped.
            MemberInitExpression memberInitExpression = Expression.MemberInit(secondBody.NewExpression, bindings);
            return Expression.Lambda<Func<T, TResult>>(memberInitExpression, parameter);
        }

        private static void ThrowIfHasDuplicateBindings(List<MemberBinding> bindings)
        {
            Param.RequireNotNull(bindings, nameof(bindings));

            // Bindings are compared by member name only, so two bindings named A clash even if
            // they target different members.
            var set = new HashSet<string>();
            foreach (MemberBinding binding in bindings)
            {
                if (!set.Add(binding.Member.Name))
                {
                    throw new InvalidOperationException("Duplicate expression member binding: " + binding.Member.Name);
                }
            }
        }

        private static Expression ReplaceParameter(Expression body, ParameterExpression original, Expression replacement)
        {
            return new ReplaceParameterVisitor(original, replacement).Visit(body);
        }

        /// <summary>
        /// The lambda behind an invocation target: an inline or quoted lambda, or one held in a
        /// constant or a closure. Null when the target is anything else.
        /// </summary>
        private static LambdaExpression GetLambda(Expression expression)
        {
            // Quote wraps lambdas passed to Queryable methods, and Convert can wrap a typed
            // lambda; any number of either is peeled off.
            while (expression is UnaryExpression unary && (unary.NodeType == ExpressionType.Quote || unary.NodeType == ExpressionType.Convert))
            {
                expression = unary.Operand;
            }

            if (expression is LambdaExpression lambda)
            {
                return lambda;
            }

            // A lambda held in a constant or a captured variable is read without compiling.
            // Anything the fast path can't read, or a value that is not a lambda, yields null.
            object value = FastEvaluateNoThrow(expression, Array.Empty<object>());
            return value as LambdaExpression;
        }

        /// <summary>
        /// The lambda's body with each parameter replaced by its argument.
        /// </summary>
        private static Expression Inline(LambdaExpression lambda, IEnumerable<Expression> arguments)
        {
            // Parameters and arguments are paired in order, and Zip drops any extras on the longer
            // side. An argument that is used twice in the body appears twice in the result.
            var mapping = lambda.Parameters.Zip(arguments).ToDictionary(pair => pair.First, pair => pair.Second);
            return new ReplaceParametersVisitor(mapping).Visit(lambda.Body);
        }

        private sealed partial class RemovePseudoInvokeExpressionVisitor : ExpressionVisitor
        {
            /// <summary>
            /// True replaces each call with the lambda's body; false replaces it with an
            /// InvocationExpression.
            /// </summary>
            private readonly bool betaReduce;

            public RemovePseudoInvokeExpressionVisitor(bool betaReduce)
            {
                this.betaReduce = betaReduce;
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                // Matching is by declaring type and name, so every PseudoInvoke overload is
                // handled here.
                if (node.Method.DeclaringType != typeof(ExpressionExtensions) || node.Method.Name != nameof(PseudoInvoke))
                {
                    return base.VisitMethodCall(node);
                }

                // Argument 0 is the lambda, the extension method's receiver. If GetLambda can't
                // reach it, the target is evaluated, compiling if needed (for example, a method
                // call returning an expression), and an evaluation failure throws from Evaluate.
                LambdaExpression lambda = GetLambda(node.Arguments[0]) ?? Evaluate(node.Arguments[0]) as LambdaExpression;
                if (lambda == null)
                {
                    throw new InvalidOperationException("PseudoInvoke target is not a lambda expression: " + node.Arguments[0]);
                }

                // Arguments are visited first, so nested PseudoInvoke calls inside them are
                // already removed; ToList fixes them before use.
                IEnumerable<Expression> arguments = node.Arguments.Skip(1).Select(this.Visit).ToList();
                Expression result = this.betaReduce ? Inline(lambda, arguments) : Expression.Invoke(lambda, arguments);
                // The result is visited again, which removes PseudoInvoke calls that were inside
                // the target lambda's body.
                return this.Visit(result);
            }
        }

        private sealed class BetaReductionExpressionVisitor : ExpressionVisitor
        {
            protected override Expression VisitInvocation(InvocationExpression node)
            {
                LambdaExpression lambda = GetLambda(node.Expression);
                if (lambda == null)
                {
                    // Targets that don't resolve to a lambda stay as invocations, with their
                    // children still visited.
                    return base.VisitInvocation(node);
                }

                // Arguments are reduced before inlining, and the inlined body is visited again so
                // that invocations it exposes are reduced too.
                return this.Visit(Inline(lambda, node.Arguments.Select(this.Visit).ToList()));
            }
        }

        private sealed partial class ReplaceParameterVisitor : ExpressionVisitor
        {
            private readonly ParameterExpression original;
            private readonly Expression replacement;

            public ReplaceParameterVisitor(ParameterExpression original, Expression replacement)
            {
                this.original = original;
                this.replacement = replacement;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Matches by reference, not by name, so another parameter with the same name is
                // left alone.
                return node == this.original ? this.replacement : node;
            }
        }

        private sealed partial class ReplaceParametersVisitor : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, Expression> mapping;

            public ReplaceParametersVisitor(Dictionary<ParameterExpression, Expression> mapping)
            {
                this.mapping = mapping;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Lookup uses reference equality of parameter nodes; parameters not in the
                // mapping, such as those of nested lambdas, stay unchanged.
                return this.mapping.TryGetValue(node, out Expression replacement) ? replacement : node;
            }
        }

        public static decimal SafeSum<T>(this IQueryable<T> items, Expression<Func<T, decimal>> selector)
        {
            // Projects with the selector, then uses the matching SafeSum below, so the selector
            // runs inside the provider's query.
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
        /// Projects with the selector, then takes the nullable maximum below.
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

        /// <summary>
        /// Projects with the selector, then takes the nullable minimum below.
        /// </summary>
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

        public static decimal SafeSum(this IQueryable<decimal> items)
        {
            // Summing as nullable lets a provider return null for an empty set without throwing,
            // and ?? turns that into 0. Example: no rows gives 0.
            return items.Select(item => (decimal?)item).Sum() ?? 0;
        }

        public static double SafeSum(this IQueryable<double> items)
        {
            return items.Select(item => (double?)item).Sum() ?? 0;
        }

        public static int SafeSum(this IQueryable<int> items)
        {
            return items.Select(item => (int?)item).Sum() ?? 0;
        }

        public static long SafeSum(this IQueryable<long> items)
        {
            return items.Select(item => (long?)item).Sum() ?? 0;
        }

        public static float SafeSum(this IQueryable<float> items)
        {
            return items.Select(item => (float?)item).Sum() ?? 0;
        }

        public static decimal? SafeMax(this IQueryable<decimal> items)
        {
            // A non-nullable Max over an empty sequence throws; over nullable values it yields
            // null, which is returned to mean no rows.
            return items.Select(item => (decimal?)item).Max();
        }

        public static double? SafeMax(this IQueryable<double> items)
        {
            return items.Select(item => (double?)item).Max();
        }

        public static int? SafeMax(this IQueryable<int> items)
        {
            return items.Select(item => (int?)item).Max();
        }

        public static long? SafeMax(this IQueryable<long> items)
        {
            return items.Select(item => (long?)item).Max();
        }

        public static float? SafeMax(this IQueryable<float> items)
        {
            return items.Select(item => (float?)item).Max();
        }

        public static DateTime? SafeMax(this IQueryable<DateTime> items)
        {
            return items.Select(item => (DateTime?)item).Max();
        }

        public static decimal? SafeMin(this IQueryable<decimal> items)
        {
            // As with SafeMax, the result is null when there are no rows.
            return items.Select(item => (decimal?)item).Min();
        }

        public static double? SafeMin(this IQueryable<double> items)
        {
            return items.Select(item => (double?)item).Min();
        }

        public static int? SafeMin(this IQueryable<int> items)
        {
            return items.Select(item => (int?)item).Min();
        }

        public static long? SafeMin(this IQueryable<long> items)
        {
            return items.Select(item => (long?)item).Min();
        }

        public static float? SafeMin(this IQueryable<float> items)
        {
            return items.Select(item => (float?)item).Min();
        }

        public static DateTime? SafeMin(this IQueryable<DateTime> items)
        {
            return items.Select(item => (DateTime?)item).Min();
        }
    }
}
