/*
 * Maps small non-negative lookup ids to lookup item types, so a caller holding only an id can run
 * generic code for the right item type. Derived classes call RegisterType for each id, which
 * stores the type with an invoker that remembers T. Create and ToDictionary hand a generic factory
 * to that invoker, which calls factory.Create<T> with the id. Ids index a list directly, and every
 * enumeration skips unregistered slots.
 */
using System.Collections;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;

public abstract partial class LookupIdToTypeMappingBase
    : IEnumerable<KeyValuePair<int, Type>>
{
    private interface IFactoryInvoker
    {
        TRet Invoke<TRet>(int lookupId, ILookupItemGenericFactory<TRet> factory);
    }

    /// <summary>
    /// Captures T as a type argument so the factory can be called generically without reflection at
    /// call time.
    /// </summary>
    private sealed class FactoryInvoker<T>
        : IFactoryInvoker
        where T : LookupItem, new()
    {
        public TRet Invoke<TRet>(int lookupId, ILookupItemGenericFactory<TRet> factory)
            => factory.Create<T>(lookupId);
    }

    private readonly List<(Type Type, IFactoryInvoker FactoryInvoker)> types = new List<(Type Type, IFactoryInvoker FactoryInvoker)>();

    protected void RegisterType<T>(int lookupId) where T : LookupItem, new()
    {
        Param.RequireGreaterThanOrEqualToZero(lookupId, nameof(lookupId));

        // Pads with empty slots up to the id: registering id 3 on an empty list adds four entries
        // and leaves 0 to 2 empty.
        while (types.Count <= lookupId)
            types.Add((null!, null!));
        // A second registration for the same id throws.
        if (types[lookupId].Type != null)
            throw new InvalidOperationException("lookupId " + lookupId + " is already registered");
        types[lookupId] = (typeof(T), new FactoryInvoker<T>());
    }

    public IEnumerable<int> LookupIds
    {
        get
        {
            for(int i = 0; i < types.Count; i++)
                if (types[i].Type != null)
                    yield return i;
        }
    }

    IEnumerator<KeyValuePair<int, Type>> IEnumerable<KeyValuePair<int, Type>>.GetEnumerator()
    {
        for(int i = 0; i < types.Count; i++)
        {
            Type type = types[i].Type;
            if (type != null)
                yield return new KeyValuePair<int, Type>(i, type);
        }
    }

    internal T Create<T>(int lookupId, ILookupItemGenericFactory<T> factory)
    {
        Param.RequireNotNull(factory, nameof(factory));

        if (lookupId < 0 || lookupId >= types.Count)
            ThrowNotRegistered(lookupId);

        IFactoryInvoker factoryInvoker = types[lookupId].FactoryInvoker;
        // Gap slots hold a null invoker, so ids in range but unregistered fail here too;
        // ThrowNotRegistered always throws, so the call below runs only with an invoker.
        if (factoryInvoker == null)
            ThrowNotRegistered(lookupId);

        return factoryInvoker!.Invoke(lookupId, factory);
    }

    internal Dictionary<int, T> ToDictionary<T>(ILookupItemGenericFactory<T> factory)
    {
        Param.RequireNotNull(factory, nameof(factory));

        var result = new Dictionary<int, T>();

        for(int i = 0; i < types.Count; i++)
        {
            IFactoryInvoker factoryInvoker = types[i].FactoryInvoker;
            if (factoryInvoker != null)
                result.Add(i, factoryInvoker.Invoke(i, factory));
        }

        return result;
    }

    /// <summary>
    /// One past the highest slot rather than a count of registered ids: with only id 3 registered
    /// it is 4.
    /// </summary>
    internal int MaximumLookupId => types.Count;

    IEnumerator IEnumerable.GetEnumerator()
        => ((IEnumerable<KeyValuePair<int, Type>>)this).GetEnumerator();

    public Type GetTypeForLookupId(int lookupId)
    {
        if (lookupId < 0 || lookupId >= types.Count || types[lookupId].Type == null)
            ThrowNotRegistered(lookupId);

        return types[lookupId].Type;
    }

    private static void ThrowNotRegistered(int lookupId)
    {
        throw new InvalidOperationException("lookupId " + lookupId + " is not registered");
    }
}
