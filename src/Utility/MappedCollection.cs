using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Elvatra.Common.Utility
{
	/// <summary>
	/// A collection that is projection of another
	/// </summary>
	/// <typeparam name="TOut">The type of the projected, output collection</typeparam>
	/// <typeparam name="TIn">The type of the input collection</typeparam>
	public class MappedCollection<TOut, TIn> : ObservableCollection<TOut>, ICanForceResetEvents
	{
		// All points in time the implementation should be in one of the following
		// three states:
		//
		// 1: Normal mode - !currentlyHandlingInputChange && !currentlyHandlingOutputChange 
		// 2: Currently receiving input - currentlyHandlingInputChange
		// 3: Currently outputting - currentlyHandlingOutputChange
		//
		// No other state combinations are supported
		//

		readonly Func<IList<TIn>, int, TOut> mapForward;
		/// <summary>
		/// Optional; without it the output accepts changes from its input only, and inserts,
		/// replaces or moves made directly on it throw.
		/// </summary>
		readonly Func<IList<TOut>, int, TIn> mapBack;
		ObservableCollection<TIn> inputList;
		LifetimeHandle weakCollectionChangedLifetimeHandle;

		/// <summary>
		/// Set while a change from the input is applied, so the overrides below do not write it
		/// back to the input.
		/// </summary>
		bool currentlyHandlingInputChange;
		/// <summary>
		/// Set while this collection is being changed, so the echo of the input event is ignored
		/// and a change cannot nest inside another.
		/// </summary>
		bool currentlyHandlingOutputChange;

		/// <summary>
		/// Pass the functions to do the projection along with the input to initialize this mapped
		/// collection. Notice that this projection is on the item level
		/// </summary>
		public MappedCollection(Func<TIn, TOut> mapForward, ObservableCollection<TIn> inputList)
			: this(mapForward, null, inputList)
		{ }

		/// <summary>
		/// Pass the functions to do the projection along with the input to initialize this mapped
		/// collection
		/// </summary>
		public MappedCollection(Func<IList<TIn>, int, TOut> mapForward, ObservableCollection<TIn> inputList)
			: this(mapForward, null, inputList)
		{ }

		/// <summary>
		/// Pass the functions to do the projection along with the input to initialize this mapped
		/// collection. Notice that this projection is on the item level
		/// </summary>
		public MappedCollection(Func<TIn, TOut> mapForward, Func<TOut, TIn> mapBack, ObservableCollection<TIn> inputList)
		{
			Param.RequireNotNull(inputList, nameof(inputList));
			Param.RequireNotNull(mapForward, nameof(mapForward));

			// Adapts the item-level function to the indexed form so both constructor families
			// share one code path.
			this.mapForward = (collection, index) => mapForward(collection[index]);

			if (mapBack != null)
				this.mapBack = (collection, index) => mapBack(collection[index]);

			this.InputList = inputList;
		}

		/// <summary>
		/// Pass the functions to do the projection along with the input to initialize this mapped
		/// collection
		/// </summary>
		public MappedCollection(Func<IList<TIn>, int, TOut> mapForward, Func<IList<TOut>, int, TIn> mapBack, ObservableCollection<TIn> inputList)
		{
			Param.RequireNotNull(inputList, nameof(inputList));
			Param.RequireNotNull(mapForward, nameof(mapForward));

			this.mapForward = mapForward;
			this.mapBack = mapBack;

			this.InputList = inputList;
		}

		/// <summary>
		/// Writes to Items directly, bypassing the overrides, so nothing is pushed back to the
		/// input; one reset is raised at the end instead of an event per item.
		/// </summary>
		void MapAll()
		{
			this.Items.Clear();

			for (int index = 0; index < inputList.Count; ++index)
				this.Items.Add(mapForward(inputList, index));

			RaiseResetEvents();
		}

		/// <summary>
		/// Gets/sets the input list
		/// </summary>
		public ObservableCollection<TIn> InputList
		{
			get { return inputList; }
			set
			{
				if (inputList != value)
				{
					Param.RequireNotNull(value, nameof(value));

					// Detaches from the previous input before subscribing to the new one, so the
					// old list no longer drives this collection.
					weakCollectionChangedLifetimeHandle?.Dispose();

					inputList = value;
					weakCollectionChangedLifetimeHandle = WeakCollectionChangedListener.Attach(inputList, mapped_CollectionChanged);

					MapAll();
				}
			}
		}

		void mapped_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// A change raised while an input change is still being applied would leave both lists
			// out of step.
			if (currentlyHandlingInputChange)
				throw new InvalidOperationException("Re-entrancy not supported");

			// If we're handling output there is nothing to do
			if (currentlyHandlingOutputChange)
				return;

			try
			{
				currentlyHandlingInputChange = true;

				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						{
							// Only single-item notifications are handled; a multi-item batch
							// throws rather than letting the lists drift apart.
							if (e.NewItems.Count > 1)
								throw new NotSupportedException();
							var added = mapForward(inputList, e.NewStartingIndex);
							Insert(e.NewStartingIndex, added);
							break;
						}

					case NotifyCollectionChangedAction.Remove:
						{
							if (e.OldItems.Count > 1)
								throw new NotSupportedException();
							// Indexes stay aligned because both lists always hold the same number
							// of items in the same order.
							RemoveAt(e.OldStartingIndex);
							break;
						}

					case NotifyCollectionChangedAction.Replace:
						{
							if (e.NewItems.Count > 1)
								throw new NotSupportedException();
							var added = mapForward(inputList, e.NewStartingIndex);
							this[e.NewStartingIndex] = added;
							break;
						}

					case NotifyCollectionChangedAction.Move:
						{
							if (e.OldItems.Count > 1)
								throw new NotSupportedException();
							Move(e.OldStartingIndex, e.NewStartingIndex);
							break;
						}

					case NotifyCollectionChangedAction.Reset:
						{
							// A reset carries no item details, so the whole input is mapped again.
							MapAll();
							break;
						}

					default:
						throw new NotSupportedException();
				}
			}
			finally
			{
				currentlyHandlingInputChange = false;
			}
		}

		void CheckReEntrancy()
		{
			if (currentlyHandlingOutputChange)
				throw new InvalidOperationException("Re-entrancy not supported");
		}

		void CheckMapBack()
		{
			if (mapBack == null)
				throw new InvalidOperationException("No function to map backwards");
		}

		protected override void ClearItems()
		{
			CheckReEntrancy();
			try
			{
				currentlyHandlingOutputChange = true;
				base.ClearItems();
				// A clear coming from the input must not clear the input a second time.
				if (!currentlyHandlingInputChange)
					inputList.Clear();
			}
			finally
			{
				currentlyHandlingOutputChange = false;
			}
		}

		protected override void InsertItem(int index, TOut item)
		{
			CheckReEntrancy();
			try
			{
				currentlyHandlingOutputChange = true;
				base.InsertItem(index, item);
				if (!currentlyHandlingInputChange)
				{
					CheckMapBack();
					// The item is inserted first so mapBack can read it back from this collection
					// at the same index.
					inputList.Insert(index, mapBack(this, index));
				}
			}
			finally
			{
				currentlyHandlingOutputChange = false;
			}
		}

		protected override void RemoveItem(int index)
		{
			CheckReEntrancy();
			try
			{
				currentlyHandlingOutputChange = true;
				base.RemoveItem(index);
				// Removal needs no mapBack, so it works even when only a forward mapping was
				// given.
				if (!currentlyHandlingInputChange)
					inputList.RemoveAt(index);
			}
			finally
			{
				currentlyHandlingOutputChange = false;
			}
		}

		protected override void SetItem(int index, TOut item)
		{
			CheckReEntrancy();
			try
			{
				currentlyHandlingOutputChange = true;
				base.SetItem(index, item);
				if (!currentlyHandlingInputChange)
				{
					CheckMapBack();
					inputList[index] = mapBack(this, index);
				}
			}
			finally
			{
				currentlyHandlingOutputChange = false;
			}
		}

		/// <summary>
		/// Unlike the other overrides this skips the re-entrancy check. Its mapBack check is only a
		/// rule, since a move maps no item.
		/// </summary>
		protected override void MoveItem(int oldIndex, int newIndex)
		{
			try
			{
				currentlyHandlingOutputChange = true;
				base.MoveItem(oldIndex, newIndex);
				if (!currentlyHandlingInputChange)
				{
					CheckMapBack();
					inputList.Move(oldIndex, newIndex);
				}
			}
			finally
			{
				currentlyHandlingOutputChange = false;
			}
		}

		/// <summary>
		/// Count and the indexer are reported as changed before the reset so bindings re-read both.
		/// </summary>
		public void RaiseResetEvents()
		{
			OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
			OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
			OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
		}
	}
}
