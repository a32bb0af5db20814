using System.Collections;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;

    /// <summary>
    /// Cached lookup list that can be searched by primary key and that notifies listeners on reset.
    /// </summary>
    public interface ILookupItems : IEnumerable
    {
        void Reset();

        /// <summary>
        /// Raise the smart and dumb events to tell listeners the list has changed.
        /// This can be very expensive because you're telling your listeners
        /// that EVERYTHING might be different.
        /// You should make this call ONLY if important stuff has happened.
        /// One case where this is necessary is when a web service finds out about a new edit.
        /// In that case, the web service may have fetched the new version of the list
        /// and raised this event so that web sockets (which are listening to that event)
        /// can push updates to clients.
        /// </summary>
        void RaiseResetEvents();

        /// <summary>
        /// Unlike TryFindByPrimaryKey, this is not declared to return null, so a missing key is
        /// expected to be treated as an error instead of returning null.
        /// </summary>
        LookupItem FindByPrimaryKey(int? key);

        LookupItem? TryFindByPrimaryKey(int? key);

        /// <summary>
        /// The items with null entries left out.
        /// </summary>
        IEnumerable<LookupItem> WithoutNull { get; }

        /// <summary>
        /// Add an event listener that will fire if we ever reset.
        /// Be sure to call Dispose on the result, otherwise a memory leak will almost certainly occur.
        /// </summary>
        /// <returns>the thing we're listening for resets on that we can dispose at a time of our choosing to discontinue. </returns>
        LifetimeHandle AddListener(System.Action action);
		}
