/*
 * Immutable singly linked node pairing one collection-change source with the next node. Nodes
 * never change after construction, so a chain grows only by creating a new head that points at an
 * existing node, and chains can share tails.
 */
using System.Collections.Specialized;

namespace Elvatra.Common.Utility
{
    public sealed class ObservableSourceNode
    {
        private readonly INotifyCollectionChanged source;
        private readonly ObservableSourceNode next;

        public ObservableSourceNode(INotifyCollectionChanged source, ObservableSourceNode next)
        {
            this.source = source;
            this.next = next;
        }

        public INotifyCollectionChanged Source
        {
            get { return this.source; }
        }

        public ObservableSourceNode Next
        {
            get { return this.next; }
        }
    }
}
