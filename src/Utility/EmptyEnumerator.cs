using System.Collections;
using System.Collections.Generic;

namespace Elvatra.Common.Utility
{
    /// <summary>
    /// An empty sequence that is its own enumerator. It holds no state, so one instance serves all.
    /// </summary>
    public sealed class EmptyEnumerator<T> : IEnumerable<T>, IEnumerator<T>
    {
        public static EmptyEnumerator<T> Instance { get; } = new EmptyEnumerator<T>();

        public T Current => default;

        object IEnumerator.Current => default(T);

        public bool MoveNext() => false;

        public void Reset()
        {
        }

        public void Dispose()
        {
        }

        public IEnumerator<T> GetEnumerator() => this;

        IEnumerator IEnumerable.GetEnumerator() => this;
    }
}
