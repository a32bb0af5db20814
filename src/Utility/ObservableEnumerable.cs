using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Elvatra.Common.Utility
{
	/// <summary>
	/// A class that wraps an enumerable to make it observable
	/// </summary>
	public class ObservableEnumerable<T> : IObservableEnumerable<T>, ICanForceResetEvents
	{
		readonly IEnumerable<T> innerEnumerable;
		/// <summary>
		/// Singly linked list of the collections whose changes make this enumerable raise a reset;
		/// it may be shared with another enumerable.
		/// </summary>
		ObservableSourceNode sources;

		public ObservableEnumerable(IEnumerable<T> innerEnumerable)
		{
			Param.RequireNotNull(innerEnumerable, nameof(innerEnumerable));
			this.innerEnumerable = innerEnumerable;
		}

		/// <summary>
		/// Gets the inner enumerable
		/// </summary>
		public IEnumerable<T> InnerEnumerable
		{
			get { return innerEnumerable; }
		}

		/// <summary>
		/// Gets the source node. This is internal API, do not use
		/// </summary>
		public ObservableSourceNode Sources
		{
			get { return sources; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return innerEnumerable.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return innerEnumerable.GetEnumerator();
		}

		/// <summary>
		/// States that this enumerable depends on the passed source. If the passed source
		/// is not a collection changed notifier, nothing is registered
		/// </summary>
		/// <typeparam name="TSource">The element type of the source</typeparam>
		public void DependentOn<TSource>(IEnumerable<TSource> source)
		{
			Param.RequireNotNull(source, nameof(source));
			if (source is INotifyCollectionChanged asCollectionChanged)
				DependentOn(asCollectionChanged);
		}

		/// <summary>
		/// States that this enumerable depends on the passed source.
		/// </summary>
		public void DependentOn(INotifyCollectionChanged source)
		{
			Param.RequireNotNull(source, nameof(source));
			if (source is IObservableEnumerable iObservableEnumerable)
				AddSources(iObservableEnumerable.Sources);
			else
				AddSource(source);
		}

		void AddSources(ObservableSourceNode toAdd)
		{
			// Without sources of our own and no listener yet, share the passed list as is
			if (sources == null && weakListener == null)
			{
				// The node list is reused rather than copied; AddSource only ever prepends, so the
				// shared tail is never changed.
				sources = toAdd;
				return;
			}

			// Copy every source to our sources
			while (toAdd != null)
			{
				AddSource(toAdd.Source);
				toAdd = toAdd.Next;
			}
		}

		void AddSource(INotifyCollectionChanged source)
		{
			// Check if the source is already in the source node
			for (var current = sources; current != null; current = current.Next)
				if (current.Source == source)
					return;

			// Add to our current list
			sources = new ObservableSourceNode(source, sources);
			// Sources added after handlers subscribed must be listened to right away; otherwise
			// AttachToSources picks them up later.
			if (weakListener != null)
				weakListener.Attach(source);
		}

		/// <summary>
		/// Holds the parent weakly so that source collections do not keep this enumerable alive;
		/// once it is collected, the next change unsubscribes the listener.
		/// </summary>
		sealed class WeakListener
		{
			readonly System.WeakReference weakReferenceToParent;

			public WeakListener(ObservableEnumerable<T> parent)
			{
				weakReferenceToParent = new System.WeakReference(parent);
			}

			public void Attach(INotifyCollectionChanged collection)
			{
				collection.CollectionChanged += collection_CollectionChanged;
			}

			public void Detach(INotifyCollectionChanged collection)
			{
				collection.CollectionChanged -= collection_CollectionChanged;
			}

			void collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				if (weakReferenceToParent.Target is ObservableEnumerable<T> parent)
					parent.RaiseResetEvents();
				else
					Detach((INotifyCollectionChanged)sender);
			}
		}

		void AttachToSources()
		{
			if (weakListener != null)
				return;

			weakListener = new WeakListener(this);
			for (var current = sources; current != null; current = current.Next)
				weakListener.Attach(current.Source);
		}

		void DetachFromSources()
		{
			if (weakListener == null)
				return;

			for (var current = sources; current != null; current = current.Next)
				weakListener.Detach(current.Source);

			weakListener = null;
		}

		/// <summary>
		/// This method should be called when we're done with the enumerable. This allows
		/// the implementation to return a more efficient implementation for looping since at this
		/// point we're fairly sure this is an observable collection.
		/// </summary>
		public IEnumerable<T> Optimize()
		{
			// With no sources nothing can ever raise a change, so the plain inner enumerable is
			// returned without the wrapper.
			if (sources != null)
				return this;
			else
				return innerEnumerable;
		}

		NotifyCollectionChangedEventHandler collectionChanged;
		WeakListener weakListener;

		public event NotifyCollectionChangedEventHandler CollectionChanged
		{
			add
			{
				var previousAdd = collectionChanged;
				NotifyCollectionChangedEventHandler compareTo;
				do
				{
					compareTo = previousAdd;
					// Lock-free add: retry until the delegate was swapped without another thread
					// changing it in between.
					previousAdd = System.Threading.Interlocked.CompareExchange(ref collectionChanged, compareTo + value, compareTo);
				}
				while (previousAdd != compareTo);

				// Subscribes to sources only for the first handler, keeping sources free of
				// references while nobody listens.
				if (previousAdd == null)
					AttachToSources();
			}
			remove
			{
				var previousRemove = collectionChanged;
				NotifyCollectionChangedEventHandler current, compareTo;
				do
				{
					compareTo = previousRemove;
					current = compareTo - value;
					previousRemove = System.Threading.Interlocked.CompareExchange(ref collectionChanged, current, compareTo);
				}
				while (previousRemove != compareTo);

				// Detaches only when this removal took the last handler away.
				if ((previousRemove != null) && (current == null))
					DetachFromSources();
			}
		}

		public void RaiseResetEvents()
		{
			collectionChanged?.Invoke(this, ObservableLinq.CollectionResetEventArgs);
		}
	}
}
