/*
 * Internal lookup list that merges versioned updates for given primary keys and reports whether
 * anything changed. It also exposes event-free resets, weak listener access, listener counts,
 * version markers and flags for pending or full updates.
 */
using System.Collections.Immutable;

namespace Elvatra.Common.Lookups;

    internal interface IMergeableLookupItems : ILookupItems
    {
        void Merge(Guid version, LookupItem[] updates, ISet<int> primaryKeys, out bool wasChanged);

        void ResetNoEvents();

        void RaiseResetEventsWithoutWeakListeners();

      IList<Action> GetWeakListeners();

      int TotalListenerCount { get; }

        int MaxListenerCount { get; }

        int WeakListenerCount { get; }

      Guid TableVersion { get; }

      long GreatestRowVersion { get; }

      void MarkAsCheckForUpdate();
      void Clear();
      void MarkAsNeedsFullUpdate();

      bool NeedsFullUpdate { get; }
    }
