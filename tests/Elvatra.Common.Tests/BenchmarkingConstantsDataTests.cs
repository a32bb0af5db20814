/*
 * Tests benchmark timing and statistics, typed database constants and their per-culture
 * descriptions, a data reader over plain objects, a stream over a binary column, the data
 * exceptions and ChangeSet. Each test builds its own data. ShortConfig is the only shared value,
 * and it keeps the benchmark runs brief.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.Runtime.Serialization;
using Elvatra.Common.Benchmarking;
using Elvatra.Common.Constants;
using Elvatra.Common.Data;
using Elvatra.Common.DataTransfer;
using Elvatra.Common.Utility;
using Xunit;

namespace Elvatra.Common.Tests;

public class BenchmarkingConstantsDataTests
{
    static readonly BenchmarkConfig ShortConfig = new(TimeSpan.FromMilliseconds(2), 0.1, TimeSpan.FromMilliseconds(40));

    [Fact]
    public async Task BenchmarkTimesActionsInTheRightUnit()
    {
        // Sleeping 1 ms per call puts the median near 1 ms, so the range catches a result reported
        // in the wrong unit.
        var results = await new Benchmark("sleep", () => Thread.Sleep(1), ShortConfig).RunAsync();
        Assert.InRange(results.Median.TotalMilliseconds, 0.9, 50);
        Assert.InRange(results.Mean.TotalMilliseconds, 0.9, 50);
        Assert.True(results.TotalCount > 1);
        Assert.True(results.Quartile1 <= results.Median && results.Median <= results.Quartile3);
        Assert.Contains(" ms", results.ShortSummary);
        Assert.StartsWith("sleep", results.LongSummary);

        int calls = 0;
        var asyncResults = await new Benchmark("async", () => { calls++; return Task.CompletedTask; }, ShortConfig).RunAsync();
        // More calls than batches shows that a batch runs the action several times, while the
        // median is still the time per call.
        Assert.True(calls > asyncResults.TotalCount);
        Assert.True(asyncResults.Median < TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public void BenchmarkStatisticsSetOutliersAside()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Five values from 10 to 50 plus one far value of 1000, converted to ticks.
        var ticks = new List<double> { 30, 10, 20, 40, 50, 1000 }.Select(ms => ms * TimeSpan.TicksPerMillisecond).ToList();
        var results = BenchmarkResults.FromTimespanTicks("set", ticks);
        Assert.Equal(6, results.TotalCount);
        // Only the 1000 is set aside, and the other five give a median and mean of 30.
        Assert.Equal(1, results.OutlierCount);
        Assert.Equal(TimeSpan.FromMilliseconds(30), results.Median);
        Assert.Equal(TimeSpan.FromMilliseconds(30), results.Mean);
        // The deviations from 30 are -20, -10, 0, 10 and 20. Their squares sum to 1000, and 1000 /
        // 4 = 250, so the divisor is the count minus one.
        Assert.Equal(Math.Sqrt(250), results.StandardDeviation.TotalMilliseconds, 3);
        Assert.Equal("10.0 ms", results.MinFormatted);
        Assert.Equal("30.0 ms ± 20.0 ms", results.ShortSummary);
        // With one sample the count minus one is zero, and the expected deviation is zero.
        Assert.Equal(TimeSpan.Zero, BenchmarkResults.FromTimespanTicks("one", new List<double> { 5000 }).StandardDeviation);
        Assert.Equal(TimeSpan.FromSeconds(5), BenchmarkConfig.Default.TargetTotalRuntime);
    }

    [DataContract(Namespace = "")]
    public class OrderStatus : DatabaseConstant
    {
        public static readonly OrderStatus Open = new("O");
        public static readonly OrderStatus Closed = new("C");
        public static readonly TypedDatabaseConstantCollection<OrderStatus> All = new(Open, Closed);

        public OrderStatus(string value) : base(value) { }
    }

    class Descriptions : DatabaseConstantDescriptionsBase
    {
        public Descriptions()
        {
            AddDescription(OrderStatus.Open, "Open");
            AddDescription(OrderStatus.Closed, "Closed");
            // The "de" entries also serve more specific cultures, as the "de-AT" lookup below
            // shows.
            AddDescription(OrderStatus.Open, CultureInfo.GetCultureInfo("de"), "Offen");
            AddDescription(OrderStatus.Closed, CultureInfo.GetCultureInfo("de"), "Geschlossen");
        }
    }

    [Fact]
    public void TypedConstantsLookUpAndRoundTrip()
    {
        // Surrounding spaces are ignored, and the same instance comes back.
        Assert.Same(OrderStatus.Closed, OrderStatus.All.SelectByValue(" C "));
        Assert.Null(OrderStatus.All.SelectByValue(null));
        // CheckValue rejects a value that no constant holds, and the collection constructor
        // rejects the same constant given twice.
        Assert.Throws<ArgumentException>(() => OrderStatus.All.CheckValue("X"));
        Assert.Throws<ArgumentException>(() => new TypedDatabaseConstantCollection<OrderStatus>(OrderStatus.Open, OrderStatus.Open));
        Assert.Equal(new[] { null, OrderStatus.Open, OrderStatus.Closed }, OrderStatus.All.PrependNull());
        Assert.Equal("", DatabaseConstant.Empty.Value);

        // A clone is a new object with the same Value, so a reference comparison with Closed fails
        // for it.
        var copy = SerializationUtility.Clone(OrderStatus.Closed);
        Assert.NotSame(OrderStatus.Closed, copy);
        Assert.Equal("C", copy.Value);
    }

    [Fact]
    public void DescriptionsPerCultureWithCachedList()
    {
        var descriptions = new Descriptions();
        Assert.Equal("Offen", descriptions.GetDescription<OrderStatus>("O", CultureInfo.GetCultureInfo("de")));
        Assert.Equal("Closed", descriptions.GetDescription<OrderStatus>("C"));
        // The null that PrependNull puts first gets an empty description.
        Assert.Equal(new[] { "", "Open", "Closed" }, descriptions.GetDescriptions(OrderStatus.All.PrependNull()));
        var list = descriptions.GetValuesWithDescriptions(OrderStatus.All, CultureInfo.GetCultureInfo("de"));
        Assert.Equal(new[] { "Offen", "Geschlossen" }, list.Select(v => v.Description));
        // A second call for the same collection and culture returns the same list object.
        Assert.Same(list, descriptions.GetValuesWithDescriptions(OrderStatus.All, CultureInfo.GetCultureInfo("de")));
        Assert.Equal("Offen", descriptions.GetDescription<OrderStatus>("O", CultureInfo.GetCultureInfo("de-AT")));
        // With no French entry the culture-free description is used. An unknown value still
        // throws.
        Assert.Equal("Open", descriptions.GetDescription<OrderStatus>("O", CultureInfo.GetCultureInfo("fr")));
        Assert.Throws<KeyNotFoundException>(() => descriptions.GetDescription<OrderStatus>("X", CultureInfo.GetCultureInfo("fr")));
    }

    record Person(string Name, int Age, byte[] Photo);

    class PersonReader : ObjectDataReaderBase
    {
        /// <summary>
        /// Names and types are parallel arrays: index i in one matches index i in the other.
        /// </summary>
        static readonly string[] names = { "Name", "Age", "Photo" };
        static readonly Type[] types = { typeof(string), typeof(int), typeof(byte[]) };

        public PersonReader(IEnumerable items) : base(items) { }

        public override int FieldCount => names.Length;
        public override string GetName(int i) => names[i];
        public override Type GetFieldType(int i) => types[i];

        public override object GetValue(int i)
        {
            var person = (Person)CurrentItem;
            // A null Photo becomes DBNull.Value, which lets DataTable.Load mark that cell as null.
            return i switch { 0 => person.Name, 1 => person.Age, _ => (object)person.Photo ?? DBNull.Value };
        }
    }

    [Fact]
    public void ObjectSequenceLoadsIntoADataTable()
    {
        var people = new[] { new Person("Ann", 31, new byte[] { 1, 2, 3 }), new Person("Bob", 42, null) };
        var reader = new PersonReader(people);
        Assert.True(reader.Read());
        // Lowercase "name" still finds the Name column.
        Assert.Equal("Ann", reader["name"]);
        Assert.Equal(31, reader.GetInt32(reader.GetOrdinal("Age")));
        // A null buffer asks only for the field's length, here 3 bytes.
        Assert.Equal(3, reader.GetBytes(2, 0, null, 0, 0));
        var buffer = new byte[2];
        // From offset 1 two bytes remain, which is also the buffer's size, so 2 are copied
        // although 5 were requested.
        Assert.Equal(2, reader.GetBytes(2, 1, buffer, 0, 5));
        Assert.Equal(new byte[] { 2, 3 }, buffer);
        Assert.Throws<IndexOutOfRangeException>(() => reader.GetOrdinal("Missing"));

        var table = new DataTable();
        table.Load(new PersonReader(people));
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("Bob", table.Rows[1]["Name"]);
        Assert.True(table.Rows[1].IsNull("Photo"));
    }

    [Fact]
    public void BinaryColumnStreamsFromADataReader()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Data", typeof(byte[]));
        var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
        table.Rows.Add(1, data);
        using var reader = table.CreateDataReader();
        Assert.True(reader.Read());
        // The stream wraps column 1 of the current row, so the reader must already be on that row.
        using var stream = new DataReaderStream(reader, 1);
        Assert.Equal(10000, stream.Length);
        var copy = new MemoryStream();
        // Copying in 1000-byte chunks takes ten reads to move all 10000 bytes.
        stream.CopyTo(copy, 1000);
        Assert.Equal(data, copy.ToArray());
        Assert.Equal(10000, stream.Position);
        // The stream only moves forward.
        Assert.Throws<NotSupportedException>(() => stream.Seek(0, SeekOrigin.Begin));
    }

    [Fact]
    public void DataExceptionsNameEntityAndKey()
    {
        // The messages name the entity type and the key.
        var notFound = new PrimaryKeyNotFoundException(typeof(Person), 42);
        Assert.Contains("Person", notFound.Message);
        Assert.Contains("42", notFound.Message);
        Assert.Equal(42, notFound.PrimaryKey);
        var changed = new RowVersionChangedException(typeof(Person), 7);
        Assert.Contains("7", changed.Message);
        Assert.Equal(typeof(Person), changed.EntityType);
    }

    [Fact]
    public void ChangeSetEnumeratesAndRoundTrips()
    {
        var fromNew = ChangeSet.FromNewItems(new List<string> { "a", "b" });
        // FromNewItems puts every item among the new ones, and enumerating the set yields them.
        Assert.Equal(new[] { "a", "b" }, fromNew);
        Assert.True(fromNew.HasChanges);
        var changes = new ChangeSet<string> { NewItems = new[] { "n" }, ModifiedItems = new[] { "m" }, DeletedItems = new[] { "d" } };
        var copy = SerializationUtility.Clone(changes);
        // Enumeration covers the new, modified and deleted items, and the clone yields them in the
        // same order.
        Assert.Equal(changes.ToArray(), copy.ToArray());
        Assert.Equal(new[] { "n", "m" }, copy.NewOrModifiedItems);
        // Empty arrays in all three parts mean there are no changes.
        Assert.False(new ChangeSet<string> { NewItems = new string[0], ModifiedItems = new string[0], DeletedItems = new string[0] }.HasChanges);
    }
}
