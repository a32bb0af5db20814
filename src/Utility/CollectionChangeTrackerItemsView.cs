/*
 * Presents a parent tracker's Items as an observable collection that mirrors them. Edits made
 * through the view are forwarded to parent.Items, while the view's own stored items change only
 * through HandleEvent and Reset. Notifications go out only from HandleEvent, Reset and
 * RaiseResetEvents, and only when asked.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Elvatra.Common.Utility;

internal sealed class CollectionChangeTrackerItemsView<T> : ObservableCollection<T>, ICanForceResetEvents
{
   private readonly CollectionChangeTracker<T> parent;

   #region Construction

   public CollectionChangeTrackerItemsView(CollectionChangeTracker<T> parent)
   {
      Param.RequireNotNull(parent, nameof(parent));

      // The view must be created before the parent has an Items collection; an existing one causes
      // InvalidOperationException.
      if (parent.Items is not null)
      {
         throw new InvalidOperationException();
      }

      this.parent = parent;
   }

   #endregion

   #region Collection Implementation

   protected override void InsertItem(int index, T item)
   {
      // The write goes to the parent, not to the local list; base.InsertItem is not called, so
      // nothing is stored or raised here.
      ParentItems.Insert(index, item);
   }

   protected override void ClearItems()
   {
      // Nothing to clear while the parent has no items.
      if (parent.Items is null) return;

      ParentItems.Clear();
   }

   protected override void RemoveItem(int index)
   {
      ParentItems.RemoveAt(index);
   }

   protected override void SetItem(int index, T item)
   {
      ParentItems[index] = item;
   }

   protected override void MoveItem(int oldIndex, int newIndex)
   {
      ParentItems.Move(oldIndex, newIndex);
   }

   /// <summary>
   /// Throws InvalidOperationException instead of returning null, so forwarded writes fail while
   /// the parent has no Items.
   /// </summary>
   private ObservableCollection<T> ParentItems => parent.Items ?? ThrowParentItemsNullException();

   private static ObservableCollection<T> ThrowParentItemsNullException()
   {
      throw new InvalidOperationException("parent.Items is null");
   }

   #endregion

   #region ICanForceResetEvents Implementation

   public void HandleEvent(NotifyCollectionChangedEventArgs args, bool shouldRaiseEvents)
   {
      Param.RequireNotNull(args, nameof(args));

      // Only single item changes are supported. In the case of Reset action, individual
      // items won't be handled by this method, instead we must Reset our collection
      // synchronized with source collection.
      switch (args.Action)
      {
         case NotifyCollectionChangedAction.Add:
            if (args.NewItems.Count > 1) throw new NotSupportedException();

            // The item is read from the parent at the new index, so the parent must already hold
            // the change. Items is the wrapped list, which bypasses the overrides above and their
            // forwarding.
            Items.Insert(args.NewStartingIndex, ParentItems[args.NewStartingIndex]);
            break;

         case NotifyCollectionChangedAction.Remove:
            if (args.OldItems.Count > 1) throw new NotSupportedException();

            Items.RemoveAt(args.OldStartingIndex);
            break;

         case NotifyCollectionChangedAction.Replace:
            if (args.NewItems.Count > 1) throw new NotSupportedException();

            Items[args.NewStartingIndex] = ParentItems[args.NewStartingIndex];
            break;

         case NotifyCollectionChangedAction.Reset:
            Reset(shouldRaiseEvents);
            return;

         case NotifyCollectionChangedAction.Move:
            if (args.NewItems.Count > 1) throw new NotSupportedException();

            // Example: with [a, b, c], old index 0 and new index 2, removing gives [b, c] and
            // inserting at 2 gives [b, c, a].
            var item = Items[args.OldStartingIndex];
            Items.RemoveAt(args.OldStartingIndex);
            Items.Insert(args.NewStartingIndex, item);
            break;

         default:
            // We should never go here
            throw new NotSupportedException();
      }

      // The incoming args are re-raised unchanged, so their indices are the parent's, which match
      // this view while it mirrors the parent.
      if (shouldRaiseEvents)
      {
         if (args.Action.ChangesCountProperty())
            OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);

         OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
         OnCollectionChanged(args);
      }
   }

   public void Reset(bool shouldRaiseEvents)
   {
      Items.Clear();

      // A null parent Items leaves the view empty.
      if (parent.Items is not null) Items.AddRange(parent.Items);

      if (shouldRaiseEvents)
      {
         RaiseResetEvents();
      }
   }

   public void RaiseResetEvents()
   {
      // Raises Count, Item and reset notifications regardless of any flag, so it can follow a
      // HandleEvent or Reset that ran with shouldRaiseEvents false.
      OnPropertyChanged(ObservableLinq.CountPropertyChangedEventArgs);
      OnPropertyChanged(ObservableLinq.ItemPropertyChangedEventArgs);
      OnCollectionChanged(ObservableLinq.CollectionResetEventArgs);
   }

   #endregion
}
