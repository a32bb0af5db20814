/*
 * Immutable bundle of one lookup's incoming data: its id, the version to record, the set of keys
 * that should remain and the items to apply, matching the version, primaryKeys and updates
 * arguments of IMergeableLookupItems.Merge.
 */
using System;
using System.Collections.Generic;

namespace Elvatra.Common.Lookups
{
    internal sealed class LookupItemUpdates
    {
        private readonly int lookupId;
        private readonly Guid version;
        private readonly ISet<int> primaryKeys;
        private readonly LookupItem[] items;

        /// <summary>
        /// A null primaryKeys means the items replace the whole table.
        /// </summary>
        public LookupItemUpdates(int lookupId, Guid version, ISet<int> primaryKeys, LookupItem[] items)
        {
            this.lookupId = lookupId;
            this.version = version;
            // The set and array references are stored as given, so later changes to either are
            // visible through this object.
            this.primaryKeys = primaryKeys;
            this.items = items;
        }

        public int LookupId
        {
            get { return this.lookupId; }
        }

        public Guid Version
        {
            get { return this.version; }
        }

        public ISet<int> PrimaryKeys
        {
            get { return this.primaryKeys; }
        }

        public LookupItem[] Items
        {
            get { return this.items; }
        }
    }
}
