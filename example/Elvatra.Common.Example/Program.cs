/*
 * Walks through each area of the library in one run: counting words, a DataContract round trip, a
 * live query, attribute validation, a constant lookup, a lookup update that is written, merged and
 * indexed, and a short benchmark. Each section builds its own data and prints one or more lines.
 * The only shared setting is the invariant culture set at the start.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.Serialization;
using Elvatra.Common.Benchmarking;
using Elvatra.Common.Constants;
using Elvatra.Common.Lookups;
using Elvatra.Common.Utility;
using Elvatra.Common.Validation;

// Fixing the culture keeps printed dates and numbers the same on every machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

// Utility: a bag of words and its duplicates.
var words = new[] { "pear", "apple", "pear", "plum", "apple", "pear" };
var bag = words.ToBag();
// With the six words above, "pear" counts 3, Count is the 3 distinct words and TotalCount is all 6
// words.
Console.WriteLine($"pear x{bag["pear"]}, {bag.Count} distinct of {bag.TotalCount}; duplicates: {string.Join(", ", words.GetDuplicates())}");

// Utility: a DataContract round trip.
var order = new Order { Id = 7, Day = new DateOnly(2024, 2, 29) };
// The Order is written to a string and read back into a new instance, so the printed values come
// from the copy.
var copy = SerializationUtility.FromString<Order>(SerializationUtility.ToString(order));
Console.WriteLine($"order {copy.Id} on {copy.Day:yyyy-MM-dd} survived the round trip");

// Utility: observable LINQ over a live collection.
var numbers = new ObservableCollection<int> { 3, 1, 2 };
// The query is built before 5 is added. Tracing the chain over 3, 1, 2, 5 keeps 3, 2, 5, orders
// them as 2, 3, 5 and prints 20, 30, 50 when it follows the source.
var query = numbers.ObservableWhere(x => x > 1).ObservableOrderBy(x => x).ObservableSelect(x => x * 10);
numbers.Add(5);
Console.WriteLine($"live query: {string.Join(", ", query)}");

// Validation: rules from attributes, with their messages.
foreach (var error in Validator<Person>.Instance.GetErrors(new Person { Name = "", Age = 200 }))
    Console.WriteLine($"invalid {error.PropertyName}: {error.Message}");

// Constants: look a constant up by its stored value.
Console.WriteLine($"status 'C' is {(Status.All.SelectByValue("C") == Status.Closed ? "Closed" : "unknown")}");

// Lookups: the server side writes an update, the model merges it and the table is sorted and indexed.
var model = new ColorModel();
// The server side uses its own mapping instance with the same id for Color, so what it writes
// matches what the model expects under id 0.
var server = new LookupUpdateSerializer(new ColorMapping(), new DynamicLookupItemSerializerFactory(LookupItemSerializerFactory.LatestSerializationVersion));
var update = new MemoryStream();
// The writer is told that one lookup follows, and it is disposed before the stream is rewound and
// read.
using (var writer = server.GetWriter(update, 1))
    server.Serialize(writer, 0, Guid.NewGuid(), null, new LookupItem[] { new Color { ColorId = 1, Name = "Red" }, new Color { ColorId = 2, Name = "Blue" } });
// Writing left the position at the end, so the stream must be rewound before the merge reads it.
update.Position = 0;
// The listener stays attached only for the merge and prints once when the colors change.
using (model.Colors.AddListener(() => Console.WriteLine("colors changed")))
    model.MergeUpdates(update);
// WithoutNull leaves out the collection's null item, and the rest come out sorted by display name,
// Blue before Red.
Console.WriteLine($"colors: {string.Join(", ", model.Colors.WithoutNull.Select(c => c.DefaultDisplayName))}; #2 is {model.Colors.FindByPrimaryKey(2).Name}");

// Benchmarking: a short run.
var results = await new Benchmark("sum 1..1000", () => Enumerable.Range(1, 1000).Sum(), new BenchmarkConfig(TimeSpan.FromMilliseconds(2), 0.1, TimeSpan.FromMilliseconds(50))).RunAsync();
// TotalCount counts measured batches, not single calls.
Console.WriteLine($"benchmark: {results.TotalCount} batches measured");

[DataContract]
class Order
{
    /// <summary>
    /// Without DataMember these properties would be left out of the contract and lost in the round
    /// trip.
    /// </summary>
    [DataMember] public int Id { get; set; }
    [DataMember] public DateOnly Day { get; set; }
}

class Person
{
    /// <summary>
    /// Validator&lt;Person&gt; reads these attributes, so the empty Name and an Age of 200 each
    /// yield an error.
    /// </summary>
    [CannotBeEmpty] public string Name { get; set; }
    [IntMustBeInRange(1, 120)] public int Age { get; set; }
}

[DataContract]
class Status(string value) : DatabaseConstant(value)
{
    /// <summary>
    /// SelectByValue returns these same instances, which is why the comparison with Status.Closed
    /// uses reference equality.
    /// </summary>
    public static readonly Status Open = new("O"), Closed = new("C");
    public static readonly TypedDatabaseConstantCollection<Status> All = new(Open, Closed);
}

[DataContract]
class Color : LookupItem
{
    [DataMember] public int? ColorId { get; set; }
    [DataMember] public string Name { get; set; }
    /// <summary>
    /// The primary key comes from ColorId, and the display name falls back to "(none)" when Name is
    /// null.
    /// </summary>
    public override int? PrimaryKey => ColorId;
    public override byte[] RowVersion { get; set; }
    protected override string GetDefaultDisplayName() => Name ?? "(none)";
}

class ColorMapping : LookupIdToTypeMappingBase
{
    /// <summary>
    /// Id 0 here must match the id the model passes to GetLookupItems.
    /// </summary>
    public ColorMapping() => RegisterType<Color>(0);
}

class ColorModel : LookupModelBase
{
    /// <summary>
    /// Collections are created for every id that the mapping registers, so Colors finds one for id
    /// 0.
    /// </summary>
    public ColorModel() : base(new ColorMapping()) => RegisterMissingLookupCollections();

    public LookupItemCollection<Color> Colors => GetLookupItems<Color>(0);
}
