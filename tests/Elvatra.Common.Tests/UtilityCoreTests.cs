/*
 * Tests small utilities, one area per test, by building inputs locally and asserting on return
 * values and thrown exception types. The areas are argument guards, hash combining, Void adapters
 * for delegates, dictionary and sequence helpers, enum metadata, a counting bag, a
 * reference-counted disposable, value and description pairs, and an awaitable task wrapper.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using Elvatra.Common.Utility;
using Xunit;
using Void = Elvatra.Common.Utility.Void;

namespace Elvatra.Common.Tests;

public class UtilityCoreTests
{
    /// <summary>
    /// Only S carries a Description attribute.
    /// </summary>
    enum Size { [Description("Small")] S, M }
    /// <summary>
    /// One and Uno share the value 1, so the string form may be either name.
    /// </summary>
    enum Alias { One = 1, Uno = 1 }

    [Fact]
    public void ParamGuardsThrowTheRightExceptions()
    {
        string name = null;
        // ParamName comes back as name, the variable passed, even though no name is given
        // explicitly.
        Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => Param.RequireNotNull(name)).ParamName);
        // An empty string and an empty array both count as empty.
        Assert.Throws<ArgumentException>(() => Param.RequireNotNullOrEmpty(""));
        Assert.Throws<ArgumentException>(() => Param.RequireNotNullOrEmpty(new int[0]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Param.RequireGreaterThanZero(0, "n"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Param.RequireGreaterThanOrEqualToZero(-1, "n"));
        Param.RequireGreaterThanOrEqualToZero(0, "n");
        // The upper bound is inclusive: 49 days passes and 60 days fails.
        Param.RequireInRange(TimeSpan.FromDays(49), "v", TimeSpan.Zero, TimeSpan.FromDays(49));
        Assert.Throws<ArgumentOutOfRangeException>(() => Param.RequireInRange(TimeSpan.FromDays(60), "v", TimeSpan.Zero, TimeSpan.FromDays(49)));
    }

    [Fact]
    public void HashCodesCombineWithoutRecursion()
    {
        // Equal inputs give equal hashes, a null reference hashes like 0, and the order of six
        // values matters.
        Assert.Equal(HashCodeUtility.CombineHashCodes("a", 3), HashCodeUtility.CombineHashCodes("a", 3));
        Assert.Equal(HashCodeUtility.CombineHashCodes<string, int>(null, 0), HashCodeUtility.CombineHashCodes(0, 0));
        Assert.NotEqual(HashCodeUtility.CombineHashCodes(1, 2, 3, 4, 5, 6), HashCodeUtility.CombineHashCodes(6, 5, 4, 3, 2, 1));
    }

    [Fact]
    public void FunctionalAdaptersPassValuesThrough()
    {
        int sum = 0;
        Action<int> add = x => sum += x;
        // WithVoidReturn wraps the Action as a Func that returns Void, and WithoutVoidReturn
        // unwraps it. Both calls add to sum, so 2 + 3 gives 5. A null delegate adapts to null.
        Func<int, Void> withVoid = add.WithVoidReturn();
        withVoid(2);
        withVoid.WithoutVoidReturn()(3);
        Assert.Equal(5, sum);
        Assert.Equal(4, ((Func<Void, int>)(v => 4)).WithoutVoidArgument()());
        Assert.Null(((Action<int>)null).WithVoidReturn());
    }

    [Fact]
    public void DictionaryHelpersReadAndAdd()
    {
        var d = new Dictionary<string, int> { ["a"] = 1 };
        // GetValueOrDefault returns the fallback 9 for a missing key. GetOrCreate builds a value
        // without storing it, while GetOrAdd stores it. SelectValueOrDefault projects an existing
        // value, doubling 1 to 2.
        Assert.Equal(9, d.GetValueOrDefault("b", 9));
        Assert.Equal(4, d.GetOrCreate("z", k => 4));
        Assert.False(d.ContainsKey("z"));
        Assert.Equal(3, d.GetOrAdd("c", k => 3));
        Assert.Equal(3, d["c"]);
        Assert.Equal(2, d.SelectValueOrDefault("a", v => v * 2));
    }

    [Fact]
    public void EnumMetadataIsRead()
    {
        Assert.Equal("Small", EnumUtility.GetDescriptionAttribute(Size.S).Description);
        Assert.Equal(2, EnumUtility.GetValues<Size>().Count);
        // With true, parsing ignores case, so m gives M.
        Assert.Equal(Size.M, EnumUtility.Parse<Size>("m", true));
        Assert.Equal("M", EnumUtility.ToString(Size.M));
        Assert.Contains(EnumUtility.ToString(Alias.Uno), new[] { "One", "Uno" });
        Assert.NotNull(EnumUtility.GetAttributeForUntypedEnumValue<DescriptionAttribute>(Size.S));
    }

    [Fact]
    public void SequenceHelpersAndProxy()
    {
        // These pick the shortest and longest string; an empty sequence gives null.
        Assert.Equal("a", new[] { "ccc", "a", "b" }.MinOrDefaultBy(s => s.Length));
        Assert.Equal("ccc", new[] { "ccc", "a", "b" }.MaxOrDefaultBy(s => s.Length));
        Assert.Null(new string[0].MinOrDefaultBy(s => s.Length));
        // Batch of 2 over 1 to 5 gives 1, 2 then 3, 4 then a short 5. A size of 0 throws only once
        // the batches are enumerated, hence the ToList.
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, Enumerable.Range(1, 5).Batch(2).Select(b => b.ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => Enumerable.Range(1, 5).Batch(0).ToList());
        // TakeUntil stops before the first match and does not resume, so the 2 after 5 is dropped.
        Assert.Equal(new[] { 1, 5 }, new[] { 1, 5, 2 }.TakeUntil(x => x > 3));
        ICollection<int> collection = new List<int> { 1, 2, 3, 4 };
        // RemoveAll works on an ICollection and returns how many were removed, the two even
        // values.
        Assert.Equal(2, collection.RemoveAll(x => x % 2 == 0));
        // A proxy whose factory returns null enumerates as empty.
        Assert.Empty(new EnumerableProxy<int>(() => null));
        Assert.Equal(new[] { 7 }, new EnumerableProxy<int>(() => new List<int> { 7 }.GetEnumerator()));
    }

    [Fact]
    public void BagCountsAndFindsDuplicates()
    {
        // For a, b, a the bag holds a twice, 3 items in total across 2 distinct keys. Removing 3
        // of a's 2 fails, while removing exactly 2 succeeds and leaves 0. A negative count throws.
        var bag = new[] { "a", "b", "a" }.ToBag();
        Assert.Equal(2, bag["a"]);
        Assert.Equal(3, bag.TotalCount);
        Assert.Equal(2, bag.Count);
        Assert.False(bag.Remove("a", 3));
        Assert.True(bag.Remove("a", 2));
        Assert.Equal(0, bag["a"]);
        Assert.Throws<ArgumentOutOfRangeException>(() => bag.Add("x", -1));
        // Each repeated value is reported once, and the single null is not reported.
        Assert.Equal(new[] { "x" }, new[] { "x", "y", "x", null }.GetDuplicates());
        // The keyed overload sums weights: ab and ac share key a with length 2 each, for 4.
        Assert.Equal(4, new[] { "ab", "ac" }.ToBag(s => s[0], s => s.Length)['a']);
        // Pairs compare by value, so two equal pairs collapse into one set entry.
        var pairs = new HashSet<ItemCountPair<string>> { new("a", 1), new("a", 1) };
        Assert.Single(pairs);
    }

    [Fact]
    public void CountedReferenceDisposesAfterLastLease()
    {
        // Disposing the owner is deferred while a lease is open. Releasing the last lease disposes
        // the stream, and no new lease can be taken afterwards.
        var stream = new MemoryStream();
        var counted = new CountedReference<MemoryStream>(stream);
        var lease = counted.LeaseReference();
        counted.Dispose();
        Assert.True(lease.Reference.CanRead);
        lease.Dispose();
        Assert.False(stream.CanRead);
        Assert.Null(counted.TryLeaseReference());
    }

    [Fact]
    public void ValueAndDescriptionPairsAndWrappers()
    {
        // IncludeNullValueAtStart prepends a null value with the given description. Pairs compare
        // by value, in lists and in hash sets.
        var list = new[] { ValueAndDescription.Create("x", "Ex") }.IncludeNullValueAtStart("(none)").ToList();
        Assert.Null(list[0].Value);
        Assert.Equal("(none)", list[0].Description);
        Assert.Equal(ValueAndDescription.Create("x", "Ex"), list[1]);
        Assert.Contains(ValueAndDescription.Create("x", "Ex"), new HashSet<ValueAndDescription<string>>(list));
        // ToStringWrapper formats through its delegate but compares only the wrapped value, so
        // wrappers with different formatters are equal.
        Assert.Equal("#5", new ToStringWrapper<int>(5, i => "#" + i).ToString());
        Assert.Equal(new ToStringWrapper<int>(5, i => "#" + i), new ToStringWrapper<int>(5, i => i.ToString()));
    }

    [Fact]
    public async Task NonDisposableTaskWrapperAwaits()
    {
        // The wrapper can be awaited directly and reports the task's state.
        var wrapper = new NonDisposableTaskWrapper<int>(Task.FromResult(3));
        Assert.Equal(3, await wrapper);
        Assert.True(wrapper.IsCompleted);
        Assert.False(wrapper.IsFaulted);
    }
}
