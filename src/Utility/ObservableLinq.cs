/*
 * Builds LINQ query results that stay linked to the collections they were built from. Each
 * Observable* operator first unwraps its inputs with GetActualEnumerator. It then applies the
 * standard LINQ operator to the inner sequences and wraps that deferred result in an
 * ObservableEnumerable, or an ObservableOrderedEnumerable for orderings. Every original input is
 * handed to the wrapper's DependentOn, and the operator returns what Optimize produces. The
 * DependentOn and DependentOnProperty helpers attach extra change sources to a sequence without
 * changing its items, with NotifyPropertyChangedAdaptor turning property changes into collection
 * Reset notifications, while AsNonObservable hides a sequence's change notifications instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Utility
{
    public static partial class ObservableLinq
    {
        /// <summary>
        /// Exposes only IEnumerable&lt;T&gt; of the wrapped sequence, so a type test for
        /// INotifyCollectionChanged, or for any other interface of the wrapped object, fails on the
        /// wrapper. Enumeration passes straight through to the wrapped sequence without copying it.
        /// </summary>
        class NonObservableWrapper<T> : IEnumerable<T>
        {
            private readonly IEnumerable<T> wrapped;

            public NonObservableWrapper(IEnumerable<T> toWrap)
            {
                this.wrapped = toWrap;
            }

            public IEnumerator<T> GetEnumerator() { return this.wrapped.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return this.wrapped.GetEnumerator(); }
        }

        /// <summary>
        /// Strips one layer of observable wrapping so LINQ operators run over the underlying
        /// sequence rather than the wrapper; a plain sequence comes back as is. Only one level is
        /// removed, so an InnerEnumerable that is itself observable stays wrapped. A null argument
        /// throws ArgumentNullException, which is also how the Observable* operators reject null
        /// inputs, since they call this first.
        /// </summary>
        public static IEnumerable<T> GetActualEnumerator<T>(IEnumerable<T> enumerable)
        {
            Param.RequireNotNull(enumerable);

            return enumerable is IObservableEnumerable<T> observableEnumerable ? observableEnumerable.InnerEnumerable : enumerable;
        }

        /// <summary>
        /// This overload is picked for IOrderedEnumerable arguments, so ThenBy and ThenByDescending
        /// reach the inner ordering. Only ObservableOrderedEnumerable is unwrapped; any other
        /// ordered sequence is returned unchanged.
        /// </summary>
        public static IOrderedEnumerable<T> GetActualEnumerator<T>(IOrderedEnumerable<T> enumerable)
        {
            Param.RequireNotNull(enumerable);

            return enumerable is ObservableOrderedEnumerable<T> observableEnumerable ? observableEnumerable.InnerEnumerable : enumerable;
        }

        /// <summary>
        /// getEnumerable is not called here, only when the lambda runs. The null-conditional call
        /// turns a null sequence into a null enumerator instead of a NullReferenceException.
        /// </summary>
        public static IEnumerable<T> CreateEnumerable<T>(Func<IEnumerable<T>> getEnumerable)
        {
            Param.RequireNotNull(getEnumerable);

            return CreateEnumerable(() => getEnumerable()?.GetEnumerator());
        }

        /// <summary>
        /// Unlike the overload above, the factory is not checked for null here.
        /// </summary>
        public static IEnumerable<T> CreateEnumerable<T>(Func<IEnumerator<T>> getEnumerator)
        {
            return new EnumerableProxy<T>(getEnumerator);
        }

        /// <summary>
        /// Items of first are followed by items of second, duplicates kept. The original arguments,
        /// not the unwrapped ones, are passed to DependentOn. Concat is deferred, so this call
        /// reads neither source.
        /// </summary>
        public static IEnumerable<T> ObservableConcat<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            var resultingEnumerable = new ObservableEnumerable<T>(
                GetActualEnumerator(first).Concat(GetActualEnumerator(second)));

            resultingEnumerable.DependentOn(first);
            resultingEnumerable.DependentOn(second);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// Union keeps the first occurrence of each value, by default equality, across both inputs
        /// in order: first {1, 1, 2} and second {2, 3} give {1, 2, 3}.
        /// </summary>
        public static IEnumerable<T> ObservableUnion<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            var resultingEnumerable = new ObservableEnumerable<T>(
                GetActualEnumerator(first).Union(GetActualEnumerator(second)));

            resultingEnumerable.DependentOn(first);
            resultingEnumerable.DependentOn(second);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// Except yields the distinct items of first that do not occur in second: first {1, 2, 2,
        /// 3} and second {2} give {1, 3}.
        /// </summary>
        public static IEnumerable<T> ObservableExcept<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            var resultingEnumerable = new ObservableEnumerable<T>(
                GetActualEnumerator(first).Except(GetActualEnumerator(second)));

            resultingEnumerable.DependentOn(first);
            resultingEnumerable.DependentOn(second);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// TSource cannot be inferred from TResult, so callers name both type arguments. An item
        /// that is not a TResult throws InvalidCastException when the result is enumerated, not
        /// here.
        /// </summary>
        public static IEnumerable<TResult> ObservableCast<TSource, TResult>(this IEnumerable<TSource> source)
        {
            var resultingEnumerable = new ObservableEnumerable<TResult>(
                GetActualEnumerator(source).Cast<TResult>());

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// A null predicate makes Where throw ArgumentNullException here; a non-null predicate only
        /// runs when the result is enumerated.
        /// </summary>
        public static IEnumerable<T> ObservableWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var resultingEnumerable = new ObservableEnumerable<T>(
                GetActualEnumerator(source).Where(predicate));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// The ordered wrapper lets ObservableThenBy and ObservableThenByDescending accept this
        /// result and reach the inner ordering through GetActualEnumerator.
        /// </summary>
        public static IOrderedEnumerable<TSource> ObservableOrderBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var resultingEnumerable = new ObservableOrderedEnumerable<TSource>(
                GetActualEnumerator(source).OrderBy(keySelector));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        public static IOrderedEnumerable<TSource> ObservableOrderByDescending<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var resultingEnumerable = new ObservableOrderedEnumerable<TSource>(
                GetActualEnumerator(source).OrderByDescending(keySelector));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// ThenBy is applied to the unwrapped ordering, so the new key only breaks ties left by
        /// earlier keys: {a2, b1, a1} ordered by letter gives {a2, a1, b1}, and then by number {a1,
        /// a2, b1}.
        /// </summary>
        public static IOrderedEnumerable<TSource> ObservableThenBy<TSource, TKey>(this IOrderedEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var resultingEnumerable = new ObservableOrderedEnumerable<TSource>(
                GetActualEnumerator(source).ThenBy(keySelector));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// Ties are broken in descending key order: {a1, b1, a2} ordered by letter and then by
        /// descending number gives {a2, a1, b1}.
        /// </summary>
        public static IOrderedEnumerable<TSource> ObservableThenByDescending<TSource, TKey>(this IOrderedEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var resultingEnumerable = new ObservableOrderedEnumerable<TSource>(
                GetActualEnumerator(source).ThenByDescending(keySelector));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// Distinct uses TSource's default equality comparer and keeps the first occurrence of each
        /// item.
        /// </summary>
        public static IEnumerable<TSource> ObservableDistinct<TSource>(this IEnumerable<TSource> source)
        {
            var resultingEnumerable = new ObservableEnumerable<TSource>(
                GetActualEnumerator(source).Distinct());

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// A count of zero or less yields an empty sequence; a count above the source length yields
        /// the whole source.
        /// </summary>
        public static IEnumerable<TSource> ObservableTake<TSource>(this IEnumerable<TSource> source, int count)
        {
            var resultingEnumerable = new ObservableEnumerable<TSource>(
                GetActualEnumerator(source).Take(count));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// A count of zero or less skips nothing; a count above the source length yields an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<TSource> ObservableSkip<TSource>(this IEnumerable<TSource> source, int count)
        {
            var resultingEnumerable = new ObservableEnumerable<TSource>(
                GetActualEnumerator(source).Skip(count));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        public static IEnumerable<TResult> ObservableSelect<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            // These checks fill in the argument text through CallerArgumentExpression, so a null
            // selector is reported as "selector" before any work is done.
            Param.RequireNotNull(source);
            Param.RequireNotNull(selector);

            var resultingEnumerable = new ObservableEnumerable<TResult>(
                GetActualEnumerator(source).Select(selector));

            resultingEnumerable.DependentOn(source);

            return resultingEnumerable.Optimize();
        }

        /// <summary>
        /// The input is unwrapped first. If the inner sequence raises no collection-change
        /// notifications it is returned directly; otherwise it is hidden behind
        /// NonObservableWrapper, so code testing for INotifyCollectionChanged treats it as fixed.
        /// </summary>
        public static IEnumerable<T> AsNonObservable<T>(this IEnumerable<T> enumerable)
        {
            Param.RequireNotNull(enumerable);

            enumerable = GetActualEnumerator(enumerable);

            return enumerable is not INotifyCollectionChanged ? enumerable : new NonObservableWrapper<T>(enumerable);
        }

        /// <summary>
        /// Only a dependency that implements INotifyCollectionChanged produces a new observable
        /// sequence; any other dependency is ignored and the same items instance is returned.
        /// </summary>
        public static IEnumerable<TItem> DependentOn<TItem, TDependent>(this IEnumerable<TItem> items, IEnumerable<TDependent> dependentOn)
        {
            Param.RequireNotNull(items);
            Param.RequireNotNull(dependentOn);

            return dependentOn is INotifyCollectionChanged notifyCollectionChanged ? DependentOn(items, notifyCollectionChanged) : items;
        }

        /// <summary>
        /// The unwrapped items are wrapped afresh, and both the original items and dependentOn are
        /// passed to DependentOn; the items themselves are unchanged.
        /// </summary>
        public static IEnumerable<TItem> DependentOn<TItem>(this IEnumerable<TItem> items, INotifyCollectionChanged dependentOn)
        {
            Param.RequireNotNull(items);
            Param.RequireNotNull(dependentOn);

            var resultingEnumerable = new ObservableEnumerable<TItem>(GetActualEnumerator(items));

            resultingEnumerable.DependentOn(items);
            resultingEnumerable.DependentOn(dependentOn);

            return resultingEnumerable.Optimize();
        }

        partial class NotifyPropertyChangedAdaptor : INotifyCollectionChanged, IEnumerable<object>
        {
            /// <summary>
            /// Turns the property change notifications of one object into collection Reset
            /// notifications, so a property can act as a change source wherever a notifying
            /// collection is expected. The handle returned by Attach is held here, keeping it
            /// referenced for as long as the adaptor is.
            /// </summary>
            private readonly LifetimeHandle lifetimeHandle;
            private readonly string propertyName;
            public event NotifyCollectionChangedEventHandler CollectionChanged;

            /// <summary>
            /// A null property name stands for any property.
            /// </summary>
            public NotifyPropertyChangedAdaptor(INotifyPropertyChanged notifyPropertyChanged, string propertyName)
            {
                this.propertyName = propertyName;
                this.lifetimeHandle = WeakPropertyChangedListener.Attach(notifyPropertyChanged, this.OnPropertyChanged);
            }

            /// <summary>
            /// For an accessor such as () =&gt; order.Total, GetOwner evaluates order as the object
            /// to watch and yields "Total" as the property name before the other constructor runs.
            /// </summary>
            public NotifyPropertyChangedAdaptor(Expression<Func<object>> propertyAccessor)
                : this(GetOwner(propertyAccessor, out string propertyName), propertyName)
            {
            }

            private static INotifyPropertyChanged GetOwner(Expression<Func<object>> propertyAccessor, out string propertyName)
            {
                Expression body = propertyAccessor.Body;
                // A value-type property is boxed to object through a Convert node.
                if (body is UnaryExpression unary && (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked))
                {
                    body = unary.Operand;
                }

                // A body that is not a member access, such as a method call, throws
                // InvalidCastException here; an owner that does not implement
                // INotifyPropertyChanged fails the cast below the same way.
                MemberExpression memberExpression = (MemberExpression)body;
                propertyName = memberExpression.Member.Name;
                // The owner is found once, here. The adaptor keeps listening to that object even
                // if a captured variable in the accessor later refers to another one.
                return (INotifyPropertyChanged)memberExpression.Expression.Evaluate();
            }

            private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // A null or empty event name is the convention for all properties changed, so it
                // always triggers, and a watched name of null accepts every event. When watching
                // Total, an event for Name is ignored and one for Total raises a Reset.
                if (this.propertyName == null || string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == this.propertyName)
                {
                    // Reset is raised because a property change carries no information about which
                    // items changed.
                    this.CollectionChanged?.Invoke(this, CollectionResetEventArgs);
                }
            }

            /// <summary>
            /// Enumerates as empty, so joining the adaptor to a sequence adds notifications but no
            /// items.
            /// </summary>
            public IEnumerator<object> GetEnumerator() => EmptyEnumerator<object>.Instance;

            IEnumerator IEnumerable.GetEnumerator() => EmptyEnumerator<object>.Instance;
        }

        /// <summary>
        /// Cached, shared event-argument instances that carry no per-event data, so one instance
        /// serves every raise. "Count" and "Item[]" are the property names that notifying
        /// collections conventionally raise alongside CollectionChanged.
        /// </summary>
        private static readonly NotifyCollectionChangedEventArgs collectionResetEventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
        public static NotifyCollectionChangedEventArgs CollectionResetEventArgs { get { return collectionResetEventArgs; } }
        private static readonly PropertyChangedEventArgs countPropertyChangedEventArgs = new PropertyChangedEventArgs("Count");
        public static PropertyChangedEventArgs CountPropertyChangedEventArgs { get { return countPropertyChangedEventArgs; } }
        private static readonly PropertyChangedEventArgs itemPropertyChangedEventArgs = new PropertyChangedEventArgs("Item[]");
        public static PropertyChangedEventArgs ItemPropertyChangedEventArgs { get { return itemPropertyChangedEventArgs; } }

        [Obsolete("User the overload that takes a property name with nameof()")]
        public static IEnumerable<TItem> DependentOnProperty<TItem>(this IEnumerable<TItem> items, Expression<Func<object>> propertyAccessor)
        {
            Param.RequireNotNull(items);
            Param.RequireNotNull(propertyAccessor);

            // The owner and property name are taken from the expression; see GetOwner for the
            // shapes it accepts.
            return items.DependentOn<TItem, object>(new NotifyPropertyChangedAdaptor(propertyAccessor));
        }

        /// <summary>
        /// A null property name is the PropertyChanged convention for every property of the object
        /// having changed.
        /// </summary>
        private static readonly PropertyChangedEventArgs allPropertiesChangedEventArgs = new PropertyChangedEventArgs(null);
        public static PropertyChangedEventArgs AllPropertiesChangedEventArgs
        {
            get { return allPropertiesChangedEventArgs; }
        }

        public static IEnumerable<TItem> DependentOnProperty<TItem>(this IEnumerable<TItem> items, INotifyPropertyChanged notifyPropertyChanged, string propertyName)
        {
            Param.RequireNotNull(items);
            Param.RequireNotNull(notifyPropertyChanged);
            // An empty name is rejected even though the adaptor treats null as any property;
            // DependentOnProperties covers that case.
            Param.RequireNotNullOrEmpty(propertyName);

            // The explicit type arguments pick the IEnumerable<TDependent> overload. Because the
            // adaptor implements INotifyCollectionChanged, the result is always a new observable
            // sequence.
            return items.DependentOn<TItem, object>(new NotifyPropertyChangedAdaptor(notifyPropertyChanged, propertyName));
        }

        public static IEnumerable<TItem> DependentOnProperties<TItem>(this IEnumerable<TItem> items, INotifyPropertyChanged notifyPropertyChanged)
        {
            Param.RequireNotNull(items);
            Param.RequireNotNull(notifyPropertyChanged);

            // A null name makes the adaptor raise a Reset for every property change of the object.
            return items.DependentOn<TItem, object>(new NotifyPropertyChangedAdaptor(notifyPropertyChanged, null));
        }

        /// <summary>
        /// Add, Remove and Reset can change a collection's Count; Replace and Move cannot.
        /// </summary>
        public static bool ChangesCountProperty(this NotifyCollectionChangedAction action)
        {
            return action == NotifyCollectionChangedAction.Add || action == NotifyCollectionChangedAction.Remove || action == NotifyCollectionChangedAction.Reset;
        }

        public static IEnumerable<T> One<T>(T item)
        {
            // Delegates to EnumerableExtensions.One; no observable wrapping is added.
            return EnumerableExtensions.One(item);
        }

        [Obsolete("Use ObservableIncludeAtEnd instead.")]
        public static IEnumerable<T> IncludeAtEnd<T>(this IEnumerable<T> list, params T[] items)
        {
            return ObservableConcat(list, items);
        }

        public static IEnumerable<T> ObservableIncludeAtEnd<T>(this IEnumerable<T> list, params T[] items)
        {
            // The params array follows list: list {1, 2} with items 3, 4 gives {1, 2, 3, 4}.
            return ObservableConcat(list, items);
        }

        [Obsolete("Use ObservableIncludeAtStart instead.")]
        public static IEnumerable<T> IncludeAtStart<T>(this IEnumerable<T> list, params T[] items)
        {
            return ObservableConcat(items, list);
        }

        public static IEnumerable<T> ObservableIncludeAtStart<T>(this IEnumerable<T> list, params T[] items)
        {
            // The items come first: list {3, 4} with items 1, 2 gives {1, 2, 3, 4}.
            return ObservableConcat(items, list);
        }

        [Obsolete("Use ObservableInclude instead.")]
        public static IEnumerable<T> Include<T>(this IEnumerable<T> list, params T[] items)
        {
            return list.ObservableUnion(items);
        }

        public static IEnumerable<T> ObservableInclude<T>(this IEnumerable<T> list, params T[] items)
        {
            // Union drops duplicates, so items already in list are not added again: list {1, 2}
            // with items 2, 3 gives {1, 2, 3}.
            return list.ObservableUnion(items);
        }

        public static ObservableLookup<TKey, TElement> ToObservableLookup<TKey, TElement>(this IList<TElement> source, Func<TElement, TKey> keySelector)
        {
            // Groups by keySelector using TKey's default equality comparer.
            return source.ToObservableLookup(keySelector, EqualityComparer<TKey>.Default);
        }

        public static ObservableLookup<TKey, TElement> ToObservableLookup<TKey, TElement>(this IList<TElement> source, Func<TElement, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            // The returned lookup keeps its groups and source in step both ways.
            return new ObservableLookup<TKey,TElement>(source, keySelector, comparer);
        }
    }
}
