using System.Collections;
using System.Collections.Specialized;

namespace Elvatra.Common.Utility;

    /// <summary>
    /// Observable collection that also exposes what it depends upon, since disposing it can
    /// disconnect dependents.
    /// </summary>
    public interface IObservableEnumerable : INotifyCollectionChanged, ICanForceResetEvents
    {
        /// <summary>
        /// <para>
        /// The set of items that we depend upon.
        /// This is an implementation detail indicated to a caller only to
        /// let a caller know exactly what things might get disconnected
        /// if they call Dispose on this observable.
        /// </para>
        /// <para>
        /// If a caller disposes of an arbitrary observable, everything else that depends on this item will be broken.
        /// In some situations, holding onto an object for a long time might cause an excessive
        /// number of sources to get retained because of one of these source link trails,
        /// so it also has meaning for memory management.
        /// </para>
        /// </summary>
        public ObservableSourceNode Sources { get; }
    }

    /// <summary>
    /// Typed view of the observable sequence.
    /// </summary>
    public interface IObservableEnumerable<out T> : IEnumerable<T>, IObservableEnumerable
    {
        /// <summary>
        /// This is mainly for debugging/introspection
        /// </summary>
        public IEnumerable<T> InnerEnumerable { get; }

        /// <summary>
        /// By default, you get a chain of connections to memory locations.
        /// For example, "observable" may depend on all the instances of "things"
        /// that were passed into the constructor.
        /// "things", in turn, might strongly refer to "Lookups.Products" which, in the end,
        /// "observable" is dependent upon.
        /// Therefore, someone may want to call "DependentOn(lookupItems)" to tell the
        /// program that "this" thing depends on the items in the lookup, but do not
        /// retain things just because of this dependency.
        /// </summary>
        /// <typeparam name="TSource">
        /// I don't use this argument for anything, but it enables calls to look nicer because
        /// they don't need to specify the complicated IEnumerable&lt;Whatever?&gt; context.
        /// </typeparam>
        /// <param name="source"></param>
        void DependentOn<TSource>(IEnumerable<TSource> source);

        /// <summary>
        /// Returns a form of the sequence that may be cheaper to enumerate; callers should use the
        /// returned sequence, not assume this one was changed.
        /// </summary>
        IEnumerable<T> Optimize();
    }
