/*
 * Defines the lookup types, mapping, models and fake server that the lookup tests share.
 * DemoMapping ties id 0 to Color, or to ColorV2, and id 1 to Shape. DemoModel uses an indexed
 * ColorCollection for id 0 and default collections for the rest. FakeLookupServer keeps one table
 * version and item list per id, and it deserializes and records each request. It answers with the
 * full tables whose versions the client lacks, using the same serializer setup the tests use to
 * build responses directly.
 */
using System.Runtime.Serialization;
using Elvatra.Common.Lookups;

namespace Elvatra.Common.Tests;

[DataContract]
public class Color : LookupItem
{
    [DataMember] public int? ColorId { get; set; }
    [DataMember] public string Name { get; set; }
    [DataMember] public string Group { get; set; }
    public override int? PrimaryKey => ColorId;
    public override byte[] RowVersion { get; set; }
    protected override string GetDefaultDisplayName() => Name ?? "(none)";
}

/// <summary>Color with one more member, so its schema hash differs.</summary>
[DataContract]
public class ColorV2 : Color
{
    [DataMember] public int Shade { get; set; }
}

[DataContract]
public class Shape : LookupItem
{
    [DataMember] public int? ShapeId { get; set; }
    [DataMember] public string Name { get; set; }
    /// <summary>
    /// These members cover DateTime, nullable Guid, decimal and uint values, a bool and an int
    /// array, so a round trip exercises the matching reader methods.
    /// </summary>
    [DataMember] public DateTime Created { get; set; }
    [DataMember] public Guid? Token { get; set; }
    [DataMember] public decimal? Area { get; set; }
    [DataMember] public bool Round { get; set; }
    [DataMember] public int[] Corners { get; set; }
    [DataMember] public uint? Code { get; set; }
    public override int? PrimaryKey => ShapeId;
    public override byte[] RowVersion { get; set; }
    protected override string GetDefaultDisplayName() => Name ?? "";
}

public class ColorCollection : LookupItemCollection<Color>
{
    public readonly UniqueIndex<string, Color> ByName;
    public readonly NonUniqueIndex<string, Color> ByGroup;

    public ColorCollection()
    {
        // Name must be unique across colors, while Group may be shared, so GetItems returns every
        // color of a group.
        ByName = AddUniqueIndexWithoutNullValue(c => c.Name);
        ByGroup = AddNonUniqueIndexWithoutNullValue(c => c.Group);
    }
}

public class DemoMapping : LookupIdToTypeMappingBase
{
    public DemoMapping(bool colorV2 = false)
    {
        // Registering ColorV2 under the same id changes the schema hash, which is why DemoModelV2
        // refuses DemoModel data.
        if (colorV2)
            RegisterType<ColorV2>(0);
        else
            RegisterType<Color>(0);
        RegisterType<Shape>(1);
    }
}

public class DemoModel : LookupModelBase
{
    public ColorCollection Colors { get; }

    public DemoModel() : base(new DemoMapping())
    {
        // Id 0 gets the indexed collection first, so RegisterMissingLookupCollections is left to
        // fill id 1.
        RegisterLookupCollection(0, Colors = new ColorCollection());
        RegisterMissingLookupCollections();
    }

    public LookupItemCollection<Shape> Shapes => GetLookupItems<Shape>(1);
}

public class DemoModelV2 : LookupModelBase
{
    public DemoModelV2() : base(new DemoMapping(colorV2: true))
    {
        RegisterMissingLookupCollections();
    }
}

/// <summary>
/// Plays the lookup server with the library's own internal serializers: it answers each request
/// with the whole table when the client's table version differs from its own, else with nothing.
/// </summary>
public class FakeLookupServer
{
    internal readonly LookupUpdateSerializer Serializer = new(new DemoMapping(), new DynamicLookupItemSerializerFactory(LookupItemSerializerFactory.LatestSerializationVersion));
    /// <summary>
    /// Each Guid is a table version, and a new one marks that table as changed for every client.
    /// </summary>
    public readonly Dictionary<int, (Guid Table, List<LookupItem> Items)> Tables = new();
    /// <summary>
    /// Holds one entry per answered request, including those that then fail the hash check, so
    /// tests can inspect what the client asked for.
    /// </summary>
    internal readonly List<LookupUpdateRequest[]> Requests = new();
    public Exception Failure;

    public FakeLookupServer()
    {
        SetColors(new Color { ColorId = 1, Name = "Red", Group = "warm", RowVersionAsLong = 1 },
                  new Color { ColorId = 2, Name = "Blue", Group = "cold", RowVersionAsLong = 2 });
        Tables[1] = (Guid.NewGuid(), new List<LookupItem> { new Shape { ShapeId = 5, Name = "Square", RowVersionAsLong = 3 } });
    }

    /// <summary>
    /// Replacing the colors also gives the table a new version.
    /// </summary>
    public void SetColors(params Color[] colors) => Tables[0] = (Guid.NewGuid(), colors.ToList<LookupItem>());

    public byte[] Answer(byte[] request)
    {
        // The failure is thrown before the request is recorded.
        if (Failure != null)
            throw Failure;
        var requests = LookupUpdateRequestSerializer.Deserialize(out long combinedTypeHash, request);
        Requests.Add(requests);
        if (combinedTypeHash != Serializer.CombinedTypeHash)
            throw new InvalidOperationException("schema mismatch");
        // Only lookups whose table version differs are sent; row versions play no part here.
        var stale = requests.Where(r => r.TableVersion != Tables[r.LookupId].Table).ToList();
        if (stale.Count == 0)
            return LookupUpdateSerializer.NoUpdatesResponse;
        // Keys stay null, so each stale table is sent whole.
        return Response(Serializer, stale.Select(r => (r.LookupId, Tables[r.LookupId].Table, (IList<LookupItem>)null, (IList<LookupItem>)Tables[r.LookupId].Items)).ToArray());
    }

    internal static byte[] Response(LookupUpdateSerializer serializer, params (int Id, Guid Table, IList<LookupItem> Keys, IList<LookupItem> Items)[] lookups)
    {
        var stream = new MemoryStream();
        // The writer is told how many lookups follow, with one Serialize call each, and the bytes
        // are taken after the writer is disposed.
        using (var writer = serializer.GetWriter(stream, lookups.Length))
        {
            foreach (var lookup in lookups)
                serializer.Serialize(writer, lookup.Id, lookup.Table, lookup.Keys, lookup.Items);
        }
        return stream.ToArray();
    }
}
