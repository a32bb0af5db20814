/*
 * Checks the serialization, expression, stream and lock helpers. Round-trip tests send an Order
 * holding a derived Shape through string, byte and clone paths, with Circle passed as a known
 * type, and then probe null, default and enum cases. Other tests cover the data-contract guards,
 * expression evaluation and inlining, and aggregates over empty queries. The rest cover byte
 * counting on a wrapping stream, whole-stream reads from the current position, and mutual
 * exclusion in an async lock.
 */
using System.Runtime.Serialization;
using System.Linq.Expressions;
using Elvatra.Common.Utility;
using Xunit;

namespace Elvatra.Common.Tests;

public class SerializationStreamAndExpressionTests
{
    /// <summary>
    /// Shape is declared as the base type, so a Circle value has to be supplied as a known type.
    /// </summary>
    [DataContract]
    public class Order
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public DateOnly Day { get; set; }
        [DataMember] public TimeOnly At { get; set; }
        [DataMember] public Shape Shape { get; set; }
    }

    [DataContract] public class Shape { [DataMember] public string Name { get; set; } }
    [DataContract] public class Circle : Shape { [DataMember] public double Radius { get; set; } }
    public class Plain { public int X { get; set; } }

    /// <summary>
    /// Only Red carries an EnumMember value; the other members fall back to their names.
    /// </summary>
    public enum Color { None = 0, [EnumMember(Value = "r")] Red = 1, Blue = 2 }
    public enum Mark { [EnumMember(Value = "")] Unset, Set }

    [Fact]
    public void DataContractRoundTrips()
    {
        var order = new Order { Id = 7, Day = new DateOnly(2024, 2, 29), At = new TimeOnly(13, 45, 30), Shape = new Circle { Name = "c", Radius = 2 } };
        // Circle must be listed as a known type. Serializing without it throws
        // SerializationException, as the last assertion of the first group shows.
        var known = new[] { typeof(Circle) };

        var fromString = SerializationUtility.FromString<Order>(SerializationUtility.ToString(order, known), known);
        var fromBytes = SerializationUtility.FromByteArray<Order>(SerializationUtility.ToByteArray(order, known), known);
        var clone = SerializationUtility.Clone(order, known);
        // Every copy is a distinct instance with the same id, date, time and circle radius.
        foreach (var copy in new[] { fromString, fromBytes, clone })
        {
            Assert.NotSame(order, copy);
            Assert.Equal((7, order.Day, order.At, 2.0), (copy.Id, copy.Day, copy.At, ((Circle)copy.Shape).Radius));
        }
        Assert.Equal(order.Day, SerializationUtility.FromString<DateOnly>(SerializationUtility.ToString(order.Day)));
        Assert.Equal(order.At, SerializationUtility.Clone(order.At));
        // ToFormattedString spans several lines, while ToString keeps the output on one line.
        Assert.Contains(Environment.NewLine, SerializationUtility.ToFormattedString(order, known));
        Assert.DoesNotContain(Environment.NewLine, SerializationUtility.ToString(order, known));
        // A null object gives a null byte array. Both a serialized zero and a null string read
        // back as int 0.
        Assert.Null(SerializationUtility.ToByteArray<Order>(null));
        Assert.Equal(0, SerializationUtility.FromString("<int xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">0</int>", typeof(int), null));
        Assert.Equal(0, SerializationUtility.FromString(null, typeof(int), null));
        Assert.ThrowsAny<SerializationException>(() => SerializationUtility.ToString(order));

        // EnumToString prefers the EnumMember value and falls back to the member name. Parsing
        // unknown text fails without throwing.
        Assert.Equal("r", SerializationUtility.EnumToString(Color.Red));
        Assert.Equal("None", SerializationUtility.EnumToString(Color.None));
        Assert.Null(SerializationUtility.EnumToString(Mark.Unset));
        Assert.Equal(Color.Blue, SerializationUtility.EnumFromString<Color>("Blue"));
        Assert.False(SerializationUtility.TryEnumFromString<Color>("x", out _));
    }

    [Fact]
    public void DataContractChecksRefuseOtherTypes()
    {
        // Both checks accept data-contract types. The OrIsPrimitive variant also accepts a
        // nullable int, string and DateTime. A plain class is refused with
        // InvalidOperationException.
        Assert.True(SerializationUtility.HasDataContractAttribute<Order>());
        Assert.False(SerializationUtility.HasDataContractAttribute<Plain>());
        SerializationUtility.CheckHasDataContractAttribute<Order>();
        SerializationUtility.CheckHasDataContractAttributeOrIsPrimitive<int?>();
        SerializationUtility.CheckHasDataContractAttributeOrIsPrimitive<string>();
        SerializationUtility.CheckHasDataContractAttributeOrIsPrimitive<DateTime>();
        Assert.Throws<InvalidOperationException>(() => SerializationUtility.CheckHasDataContractAttribute<Plain>());
        Assert.Throws<InvalidOperationException>(() => SerializationUtility.CheckHasDataContractAttributeOrIsPrimitive<Plain>());
        // ChangeTracker over a plain type fails in its type initializer. The check therefore runs
        // once per closed generic type, before any instance exists.
        Assert.Throws<TypeInitializationException>(() => new ChangeTracker<Plain>());
    }

    public class Base { public int X { get; set; } }
    public class Derived : Base { public int Y { get; set; } }

    /// <summary>
    /// Returns an expression from a method call, so PseudoInvoke below is reached through a call
    /// rather than through a captured local.
    /// </summary>
    static Expression<Func<int, int>> AddTen() => x => x + 10;

    [Fact]
    public void ExpressionHelpersEvaluateInlineAndCombine()
    {
        Expression<Func<int, int>> addOne = x => x + 1;
        // Evaluate runs an expression with the given arguments. It also handles closures over
        // locals and untyped trees built by hand.
        Assert.Equal(3, addOne.Evaluate(2));
        int captured = 5;
        Expression<Func<int>> read = () => captured;
        Assert.Equal(5, read.Evaluate());
        Assert.Equal(6, ((Expression)Expression.Add(Expression.Constant(1), Expression.Constant(5))).Evaluate());
        Expression<Func<int>> fails = () => 1 / (captured - 5);
        // An exception inside evaluation surfaces as InvalidOperationException with the original
        // exception inside. Because captured is 5, 1 / (5 - 5) divides by zero.
        Assert.IsType<DivideByZeroException>(Assert.Throws<InvalidOperationException>(() => fails.Evaluate()).InnerException);

        // PseudoInvoke only marks a call to be rewritten, and calling it directly throws
        // NotSupportedException. RemovePseudoInvoke either replaces the marker with an Invoke of
        // the lambda or, given true, splices the body in so that 5 + 1 stands in place of the
        // call. BetaReduce splices the Invoke form the same way, and all forms evaluate to 7.
        Expression<Func<int>> pseudo = () => addOne.PseudoInvoke(5) + 1;
        var invoked = pseudo.RemovePseudoInvoke();
        Assert.Equal(7, invoked.Compile()());
        Assert.Contains("Invoke", invoked.Body.ToString());
        var inlined = pseudo.RemovePseudoInvoke(true);
        Assert.Equal(7, inlined.Compile()());
        Assert.Equal("((5 + 1) + 1)", inlined.Body.ToString());
        Assert.Equal("((5 + 1) + 1)", invoked.BetaReduce().Body.ToString());
        Assert.Throws<NotSupportedException>(() => addOne.PseudoInvoke(1));
        Expression<Func<int>> returned = () => AddTen().PseudoInvoke(5);
        Assert.Equal(15, returned.RemovePseudoInvoke(true).Evaluate());
        // An expression that returns a lambda evaluates to a delegate, which the test then calls.
        Expression<Func<Func<int>>> nested = () => () => 5;
        Assert.Equal(5, nested.Evaluate()());

        // Combine merges the member initializers of both lambdas into one Derived, taking X from
        // the first and Y from the second. When both lambdas assign X, Combine throws
        // InvalidOperationException.
        Expression<Func<Derived, Base>> first = p => new Base { X = p.X };
        Expression<Func<Derived, Derived>> second = p => new Derived { Y = p.Y };
        var both = first.Combine(second).Compile()(new Derived { X = 1, Y = 2 });
        Assert.Equal((1, 2), (both.X, both.Y));
        Expression<Func<Derived, Derived>> again = p => new Derived { X = p.Y };
        Assert.Throws<InvalidOperationException>(() => first.Combine(again));

        // On an empty query, SafeMax and SafeMin return null and SafeSum returns 0, where plain
        // aggregates would throw. On 3, 1, 2 they give 6, 3, 1, and SafeMax picks day 3 for
        // DateTime.
        var none = new int[0].AsQueryable();
        Assert.Null(none.SafeMax(x => x));
        Assert.Null(none.SafeMin(x => (decimal)x));
        Assert.Equal(0, none.SafeSum(x => x));
        var some = new[] { 3, 1, 2 }.AsQueryable();
        Assert.Equal((6, 3, 1), (some.SafeSum(x => x), some.SafeMax(x => x), some.SafeMin(x => x)));
        Assert.Equal(new DateTime(2000, 1, 3), some.SafeMax(x => new DateTime(2000, 1, x)));
    }

    [Fact]
    public async Task ProgressStreamCountsEachByteOnce()
    {
        // The wrapper does not own inner, so disposing it must leave inner open. CopyToAsync,
        // array Write, WriteAsync and span Write add 1000, 10, 5 and 3 bytes, 1018 in all. Each
        // byte must be counted once, even where one write overload forwards to another.
        var inner = new MemoryStream();
        var progress = new ProgressStream(inner, ownsStream: false);
        long reported = 0;
        progress.TotalBytesWrittenChanged += (s, e) => reported = ((ProgressStream)s).TotalBytesWritten;
        await new MemoryStream(new byte[1000]).CopyToAsync(progress);
        progress.Write(new byte[10], 0, 10);
        await progress.WriteAsync(new byte[5], 0, 5);
        progress.Write(new byte[3].AsSpan());
        Assert.Equal(1018, reported);
        Assert.Equal(1018, inner.Length);

        // After rewinding, a read of 600 bytes and a read of 400 bytes give 1000 bytes read.
        progress.Position = 0;
        var buffer = new byte[600];
        progress.ReadExactly(buffer, 0, 600);
        await progress.ReadExactlyAsync(buffer, 0, 400);
        Assert.Equal(1000, progress.TotalBytesRead);

        // TotalBytesWritten stays readable after disposal, while writes throw
        // ObjectDisposedException.
        progress.Dispose();
        Assert.Equal(1018, progress.TotalBytesWritten);
        Assert.True(inner.CanRead);
        Assert.Throws<ObjectDisposedException>(() => progress.Write(new byte[1], 0, 1));
        // Wrapping a ProgressStream in another ProgressStream is refused. Disposing an owning
        // wrapper closes inner.
        var owning = new ProgressStream(inner, ownsStream: true);
        Assert.Throws<ArgumentException>(() => new ProgressStream(owning, false));
        owning.Dispose();
        Assert.False(inner.CanRead);
    }

    [Fact]
    public async Task StreamUtilityReadsFromThePosition()
    {
        // ReadAllBytes reads from the current position to the end, so position 2 of 1 to 5 yields
        // 3, 4, 5.
        Assert.Equal(new byte[] { 3, 4, 5 }, new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }) { Position = 2 }.ReadAllBytes(4096));
        var async = await new MemoryStream(new byte[] { 1, 2, 3 }) { Position = 1 }.ReadAllBytesAsync(CancellationToken.None, 4096);
        Assert.Equal(new byte[] { 2, 3 }, async);
        // A GZip decompression stream cannot seek, and the argument 2 is smaller than the
        // three-byte payload.
        var unseekable = new System.IO.Compression.GZipStream(new MemoryStream(Compress(new byte[] { 9, 8, 7 })), System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal(new byte[] { 9, 8, 7 }, unseekable.ReadAllBytes(2));
        // The segment covers only the 2 written bytes, not the capacity of 100.
        var written = new MemoryStream(100);
        written.Write(new byte[] { 1, 2 });
        Assert.Equal(new byte[] { 1, 2 }, StreamUtility.GetArraySegment(written).ToArray());
    }

    /// <summary>
    /// The GZip stream is disposed before ToArray, so its trailing data is written into output.
    /// </summary>
    static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Fastest))
            gzip.Write(data);
        return output.ToArray();
    }

    [Fact]
    public async Task AsyncLockLetsOneHolderInAtATime()
    {
        // Each of three workers holds the lock across an await. The largest number of simultaneous
        // holders must stay 1, and the lock is free afterwards.
        using var asyncLock = new AsyncLock();
        int inside = 0, most = 0;
        async Task Work()
        {
            using (await asyncLock.LockAsync())
            {
                Assert.True(asyncLock.IsLocked);
                most = Math.Max(most, ++inside);
                await Task.Delay(10);
                inside--;
            }
        }
        await Task.WhenAll(Work(), Work(), Work());
        Assert.Equal(1, most);
        Assert.False(asyncLock.IsLocked);

        // While the lock is held, a second LockAsync with a 20 ms cancellation ends in
        // cancellation instead of waiting.
        using (await asyncLock.LockAsync())
        {
            using var cancel = new CancellationTokenSource(20);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asyncLock.LockAsync(cancel.Token));
        }
    }
}
