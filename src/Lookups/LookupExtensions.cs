/*
 * Extension helpers that drop null lookup entries and sort items by LookupItem's own ordering,
 * which is display name, then primary key.
 */
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;


public static class LookupExtensions
{
    public static IEnumerable<T> WithoutNull<T>(this IEnumerable<T> source) where T : LookupItem, new()
    {
        Param.RequireNotNull(source, nameof(source));

        // A LookupItemCollection supplies its own filtered view; any other sequence drops null
        // references and items whose PrimaryKey is null.
        if (source is not LookupItemCollection<T> collection)
            return source.ObservableWhere(item => item != null && !item.IsNullValue);

        return collection.WithoutNull;
    }

    public static IEnumerable<T> OrderByDefault<T>(this IEnumerable<T> source)
        where T : LookupItem
    {
        Param.RequireNotNull(source, nameof(source));
        return source.ObservableOrderBy(i => i);
    }
}
