/*
 * Tests LookupModelBase and its collections on responses built with FakeLookupServer.Response. The
 * tests cover sorting and indexes after a merge, listeners, a serialize-and-merge round trip
 * between models with a hash check, partial updates with key sets, and the request and
 * key-encoding helpers. LoadedModel merges one response holding both lookups into a new DemoModel.
 * C builds colors with a chosen name, group and row version.
 */
using Elvatra.Common.Lookups;
using Xunit;

namespace Elvatra.Common.Tests;

public class LookupTests
{
    /// <summary>
    /// The server is used only for its serializer; its tables play no part here.
    /// </summary>
    static readonly FakeLookupServer server = new();

    static DemoModel LoadedModel(params Color[] colors)
    {
        var model = new DemoModel();
        // Both lookups get fresh table versions, and the shapes table is empty.
        var response = FakeLookupServer.Response(server.Serializer, (0, Guid.NewGuid(), null, colors), (1, Guid.NewGuid(), null, new LookupItem[0]));
        model.MergeUpdates(new MemoryStream(response));
        return model;
    }

    static Color C(int id, string name, string group = "g", long version = 1) => new() { ColorId = id, Name = name, Group = group, RowVersionAsLong = version };

    [Fact]
    public void MergedTableIsSortedAndIndexed()
    {
        var colors = LoadedModel(C(1, "Red", "warm"), C(2, "Blue", "cold"), C(3, "Amber", "warm")).Colors;
        // Items sort by display name with the null item "(none)" first, even though Red was given
        // first.
        Assert.Equal(new[] { "(none)", "Amber", "Blue", "Red" }, colors.Select(c => c.DefaultDisplayName));
        Assert.Equal("Blue", colors.FindByPrimaryKey(2).Name);
        // A null key finds the null item. An unknown key gives null from TryFindByPrimaryKey and
        // an ArgumentException from FindByPrimaryKey.
        Assert.Same(colors.NullItem, colors.FindByPrimaryKey((int?)null));
        Assert.Null(colors.TryFindByPrimaryKey(9));
        Assert.Throws<ArgumentException>(() => colors.FindByPrimaryKey(9));
        Assert.Equal(1, colors.ByName.GetItem("Red").ColorId);
        // The items of one group come back in the collection's sorted order.
        Assert.Equal(new[] { "Amber", "Red" }, colors.ByGroup.GetItems("warm").Select(c => c.Name));
        // Results follow the order of the keys asked for, 2 then 1.
        Assert.Equal(new[] { "Blue", "Red" }, colors.SelectByPrimaryKeys(new[] { 2, 1 }).Select(c => c.Name));
        Assert.Equal(3, colors.WithoutNull.Count);
    }

    [Fact]
    public void ListenersAreToldOncePerChangedLookupUntilDisposed()
    {
        var model = LoadedModel(C(1, "Red"));
        int calls = 0, resets = 0;
        var handle = model.Colors.AddListener(() => calls++);
        model.Colors.CollectionChanged += (s, e) => resets++;

        model.MergeUpdates(new MemoryStream(FakeLookupServer.Response(server.Serializer, (0, Guid.NewGuid(), null, new[] { C(1, "Rose") }))));
        Assert.Equal(1, calls);
        Assert.Equal(1, resets);
        // Merging only the shapes lookup leaves the color listener uncalled.
        model.MergeUpdates(new MemoryStream(FakeLookupServer.Response(server.Serializer, (1, Guid.NewGuid(), null, new LookupItem[0]))));
        Assert.Equal(1, calls);

        handle.Dispose();
        // After the handle is disposed the listener stays silent, while CollectionChanged still
        // fires.
        model.MergeUpdates(new MemoryStream(FakeLookupServer.Response(server.Serializer, (0, Guid.NewGuid(), null, new[] { C(1, "Ruby") }))));
        Assert.Equal(1, calls);
        Assert.Equal(2, resets);
        Assert.Equal("Ruby", model.Colors.FindByPrimaryKey(1).Name);
    }

    [Fact]
    public void SerializedDataMergesIntoAnotherModelAndAHashMismatchIsRefused()
    {
        // A color with a null name checks that nulls survive serialization. Its display name
        // "(none)" sorts before "Red".
        var source = LoadedModel(C(1, "Red"), C(2, null));
        source.MergeUpdates(new MemoryStream(FakeLookupServer.Response(server.Serializer, (1, Guid.NewGuid(), null, new LookupItem[]
        {
            new Shape { ShapeId = 7, Name = "Disc", Created = new DateTime(2024, 2, 29, 10, 0, 0, DateTimeKind.Utc), Token = Guid.NewGuid(), Area = 3.14m, Round = true, Corners = new[] { 1, 2 }, Code = 9 },
            new Shape { ShapeId = 8, Name = "Blob" },
        }))));
        var data = new MemoryStream();
        // SerializeData writes the model's content in the format that MergeUpdates reads.
        source.SerializeData(data);

        var target = new DemoModel();
        data.Position = 0;
        target.MergeUpdates(data);
        Assert.Equal(new[] { null, "Red" }, target.Colors.WithoutNull.Select(c => c.Name));
        var disc = target.Shapes.FindByPrimaryKey(7);
        var original = source.Shapes.FindByPrimaryKey(7);
        Assert.Equal((original.Created, original.Token, original.Area, original.Round, original.Code), (disc.Created, disc.Token, disc.Area, disc.Round, disc.Code));
        // The DateTime's Kind survives the round trip.
        Assert.Equal(DateTimeKind.Utc, disc.Created.Kind);
        Assert.Equal(new[] { 1, 2 }, disc.Corners);
        var blob = target.Shapes.FindByPrimaryKey(8);
        // The second shape's null members stay null after the round trip.
        Assert.Null(blob.Token);
        Assert.Null(blob.Area);
        Assert.Null(blob.Corners);
        Assert.Null(blob.Code);
        Assert.False(target.HasAnyNeedingFullUpdate);
        Assert.Equal(source.DebuggingInformation["Color.TypeHash"], target.DebuggingInformation["Color.TypeHash"]);

        data.Position = 0;
        // DemoModelV2 maps ColorV2, so its hash differs and the data is refused.
        Assert.Throws<LookupHashMismatchException>(() => new DemoModelV2().MergeUpdates(data));
        // Forty zero bytes do not start with the expected marker.
        Assert.Throws<LookupMagicBytesMismatchException>(() => new DemoModel().MergeUpdates(new MemoryStream(new byte[40])));
    }

    [Fact]
    public void PartialUpdatesMergeWithTheirKeySet()
    {
        var model = LoadedModel(C(1, "Red"), C(2, "Blue"), C(3, "Green"));
        // The key set lists the rows the table should hold, 1 and 3, and the items carry the
        // changed rows. Blue is missing from the keys and is removed, and 3 becomes Lime.
        var partial = FakeLookupServer.Response(server.Serializer, (0, Guid.NewGuid(), new[] { C(1, "Red"), C(3, "Lime") }, new[] { C(3, "Lime", version: 5) }));
        model.MergeUpdates(new MemoryStream(partial));
        Assert.Equal(new[] { "Lime", "Red" }, model.Colors.WithoutNull.Select(c => c.Name));
        Assert.False(model.HasAnyNeedingFullUpdate);

        // Key 4 is neither held nor sent as an item, so the model flags itself as needing a full
        // update.
        var inconsistent = FakeLookupServer.Response(server.Serializer, (0, Guid.NewGuid(), new[] { C(1, "Red"), C(3, "Lime"), C(4, "Teal") }, new Color[0]));
        model.MergeUpdates(new MemoryStream(inconsistent));
        Assert.True(model.HasAnyNeedingFullUpdate);
    }

    [Fact]
    public void RequestsAndResponsesPassThroughTheServerPieces()
    {
        var model = LoadedModel(C(1, "Red", version: 4));
        var requests = LookupUpdateRequestSerializer.Deserialize(out long hash, model.CreateUpdateRequests());
        Assert.Equal(server.Serializer.CombinedTypeHash, hash);
        Assert.Equal(new[] { 0, 1 }, requests.Select(r => r.LookupId));
        // The request carries the highest row version held, here 4.
        Assert.Equal(4, requests[0].MinimumRowVersion);
        Assert.NotEqual(Guid.Empty, requests[0].TableVersion);
        Assert.All(LookupUpdateRequestSerializer.Deserialize(out _, model.CreateForceFullUpdateRequests()), r => Assert.Equal((0, Guid.Empty), (r.MinimumRowVersion, r.TableVersion)));

        // Seventeen bytes are rejected as a bad argument, while sixteen zero bytes get as far as
        // the marker check.
        Assert.Throws<ArgumentException>(() => LookupUpdateRequestSerializer.Deserialize(out _, new byte[17]));
        Assert.Throws<LookupMagicBytesMismatchException>(() => LookupUpdateRequestSerializer.Deserialize(out _, new byte[16]));
        Assert.Empty(LookupUpdateSerializer.NoUpdatesResponse);
        // The keys come back in the order written.
        Assert.Equal(new[] { 3, 5, 9 }, PrimaryKeyEncoder.Read(PrimaryKeyEncoder.WriteToByteArray(new LookupItem[] { C(3, "a"), C(5, "b"), C(9, "c") })));

        // Duplicates collapse, so four inputs give three keys, enumerated in ascending order.
        var keys = new DenseIntSet(new[] { 7, 3, 5, 3 });
        Assert.Equal(3, keys.Count);
        Assert.Equal(new[] { 3, 5, 7 }, keys);
        Assert.False(keys.Contains(4) || keys.Contains(2) || keys.Contains(8));
        Assert.True(keys.SetEquals(new[] { 5, 7, 3 }));
        // The set is read-only once built.
        Assert.Throws<NotSupportedException>(() => keys.Add(1));
    }
}
