/*
 * Exercises the change-tracking and observable-collection helpers through their public members.
 * Person is a small data-contract type whose setters raise PropertyChanged. Each test builds a
 * tracker, view, listener or notifier over such objects or over an ObservableCollection, changes
 * the source, and then asserts on the events raised and on the contents that result. Tracker state
 * is round-tripped through a MemoryStream, which is rewound to position zero before loading. The
 * tests share no state, and each one builds its own sources.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Elvatra.Common.Utility;
using Xunit;

namespace Elvatra.Common.Tests;

public class ObservableTests
{
    /// <summary>
    /// Person is a data contract, so the trackers can save and snapshot it. Each setter raises
    /// PropertyChanged on every assignment, even when the value is unchanged. The tests pair it
    /// with trackers whose TypeAlwaysRaisesPropertyChangedEvents is true.
    /// </summary>
    [DataContract]
    public class Person : NotifyPropertyChangedBase
    {
        string name;
        int age;

        [DataMember] public string Name { get => name; set { name = value; OnPropertyChanged(); } }
        [DataMember] public int Age { get => age; set { age = value; OnPropertyChanged(); } }
    }

    [Fact]
    public void ChangeTrackerTracksOneObject()
    {
        var person = new Person { Name = "A" };
        var tracker = new ChangeTracker<Person>(person) { TypeAlwaysRaisesPropertyChangedEvents = true };
        // The handler records HasChanges at the moment each HasChanges notification fires. The
        // later assertion therefore checks two things: exactly one such event fired, and the flag
        // was already true when it did.
        var seen = new List<bool>();
        ((INotifyPropertyChanged)tracker).PropertyChanged += (s, e) => { if (e.PropertyName == "HasChanges") seen.Add(tracker.HasChanges); };
        Assert.False(tracker.HasChanges);
        person.Name = "B";
        Assert.Equal(new[] { true }, seen);
        Assert.True(tracker.HasChanges);
        // The original snapshot keeps the Name it had at construction, so editing the live item
        // leaves it at A.
        Assert.Equal("A", tracker.GetOriginalItemState().Name);

        // The saved state carries both the current item and the original snapshot. The stream is
        // rewound so that loading starts at the saved data rather than at its end.
        var state = new MemoryStream();
        tracker.SaveState(state);
        state.Position = 0;
        // A tracker built with no item takes both the item and the original from the loaded state.
        // It reports changes at once, because the current B differs from the original A.
        var loaded = new ChangeTracker<Person>();
        loaded.LoadState(state);
        Assert.True(loaded.HasChanges);
        Assert.Equal(("B", "A"), (loaded.Item.Name, loaded.GetOriginalItemState().Name));

        // Making the live item the new original clears HasChanges.
        tracker.SetOriginalItemState(person);
        Assert.False(tracker.HasChanges);
        // The person is renamed, but then Item is replaced by the original snapshot itself, so
        // item and original agree and HasChanges stays false.
        person.Name = "A";
        tracker.Item = tracker.GetOriginalItemState();
        Assert.False(tracker.HasChanges);
    }

    [Fact]
    public void CollectionChangeTrackerReportsNewDeletedAndModified()
    {
        // a and b are the tracked originals. After a is removed, c is added and b is renamed,
        // GetChanges sorts them into new c, deleted a and modified b.
        var (a, b, c) = (new Person { Name = "a" }, new Person { Name = "b" }, new Person { Name = "c" });
        var tracker = new CollectionChangeTracker<Person> { TypeAlwaysRaisesPropertyChangedEvents = true };
        tracker.Track(new ObservableCollection<Person> { a, b });
        int changed = 0;
        // ItemChanged counts edits to watched items. Only b's rename happens between subscribing
        // and the check, which gives 1.
        tracker.ItemChanged += (s, e) => changed++;
        tracker.Items.Remove(a);
        tracker.Items.Add(c);
        b.Name = "x";
        var changes = tracker.GetChanges();
        Assert.Equal(new[] { c }, changes.NewItems);
        Assert.Equal(new[] { a }, changes.DeletedItems);
        Assert.Equal(new[] { b }, changes.ModifiedItems);
        Assert.Equal(1, changed);
        // ItemsView follows collection order: b, now named x, then the added c.
        Assert.Equal(new[] { "x", "c" }, tracker.ItemsView.Select(p => p.Name));

        // A deleted original that comes back is watched again.
        tracker.Items.Add(a);
        // Adding a back makes it watched again, so editing it both marks it modified and raises
        // ItemChanged, taking the count to 2.
        a.Name = "a2";
        Assert.True(tracker.IsModified(a));
        Assert.Equal(2, changed);
        // Restoring b's original name takes it out of the modified set, so modification is judged
        // against the original values and not merely by whether an edit happened.
        b.Name = "b";
        Assert.Equal(new[] { a }, tracker.GetModifiedItems());

        // Both views are created before c is removed and still reflect the removal. The items are
        // then b and a2; the projection gives b, a2, and the filter on the letter a keeps only a.
        var view = tracker.CreateView(p => p.Name);
        var filtered = tracker.CreateFilteredView(p => p.Name.StartsWith("a"));
        tracker.Items.Remove(c);
        Assert.Equal(new[] { "b", "a2" }, view);
        Assert.Equal(new[] { a }, filtered);
    }

    [Fact]
    public void CollectionChangeTrackerStateSavesAndLoads()
    {
        // a is deleted and b modified before saving. The deleted original has to survive the round
        // trip even though it is no longer in Items.
        var (a, b) = (new Person { Name = "a" }, new Person { Name = "b" });
        var tracker = new CollectionChangeTracker<Person> { TypeAlwaysRaisesPropertyChangedEvents = true };
        tracker.Track(new ObservableCollection<Person> { a, b });
        tracker.Items.Remove(a);
        b.Age = 3;
        var state = new MemoryStream();
        tracker.SaveState(state);

        state.Position = 0;
        var loaded = new CollectionChangeTracker<Person> { TypeAlwaysRaisesPropertyChangedEvents = true };
        loaded.LoadState(state);
        // Assert.Single checks that there is exactly one deleted item and returns it, here the
        // person saved with Name a.
        var deleted = Assert.Single(loaded.GetDeletedItems());
        Assert.Equal("a", deleted.Name);
        Assert.Equal(3, Assert.Single(loaded.GetModifiedItems()).Age);

        // Editing an item that was already deleted does not make it modified too.
        deleted.Name = "z";
        Assert.Single(loaded.GetModifiedItems());
        Assert.False(loaded.IsModified(deleted));

        // Copying into a fresh tracker carries over the change set, including the one deleted
        // item.
        var copy = new CollectionChangeTracker<Person>();
        copy.CopyStateFrom(loaded);
        Assert.Single(copy.GetChanges().DeletedItems);
    }

    [Fact]
    public void ObservableLinqRaisesResetForSourceAndPropertyChanges()
    {
        // The query keeps values above 1, orders them by last digit and then by value, and
        // multiplies by 10. After 5 is added, the kept values 3, 2, 12, 5 have last digits 3, 2,
        // 2, 5. Ordering gives 2, 12, 3, 5, which map to 20, 120, 30, 50. The handler fails on any
        // action other than Reset.
        var source = new ObservableCollection<int> { 3, 1, 2, 12 };
        var query = source.ObservableWhere(x => x > 1).ObservableOrderBy(x => x % 10).ObservableThenBy(x => x).ObservableSelect(x => x * 10);
        int resets = 0;
        ((INotifyCollectionChanged)query).CollectionChanged += (s, e) => { Assert.Equal(NotifyCollectionChangedAction.Reset, e.Action); resets++; };
        source.Add(5);
        Assert.Equal(1, resets);
        Assert.Equal(new[] { 20, 120, 30, 50 }, query);

        var person = new Person();
        // Each wrapper passes its source through unchanged and raises Reset when a watched
        // property changes. dependent watches only Name, any watches every property, and
        // viaExpression names Age through a lambda. One Name change and one Age change therefore
        // give counts of 1, 2 and 1.
        var dependent = new[] { 1 }.DependentOnProperty(person, nameof(Person.Name));
        var any = new[] { 1 }.DependentOnProperties(person);
        var viaExpression = new[] { 1 }.DependentOnProperty(() => person.Age);
        int nameResets = 0, anyResets = 0, ageResets = 0;
        ((INotifyCollectionChanged)dependent).CollectionChanged += (s, e) => nameResets++;
        ((INotifyCollectionChanged)any).CollectionChanged += (s, e) => anyResets++;
        ((INotifyCollectionChanged)viaExpression).CollectionChanged += (s, e) => ageResets++;
        person.Name = "x";
        person.Age = 4;
        Assert.Equal((1, 2, 1), (nameResets, anyResets, ageResets));
        Assert.Equal(new[] { 1 }, dependent);
        // An empty property name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new[] { 1 }.DependentOnProperty(person, ""));
    }

    [Fact]
    public void ObservableLookupGroupsAndWritesBack()
    {
        var words = new ObservableCollection<string> { "apple", "avocado", "banana" };
        // The lookup groups words by first letter, and each group writes through to the source.
        // Adding to the absent key c inserts into words, and clearing group a removes both words
        // that start with a.
        var lookup = words.ToObservableLookup(s => s[0]);
        Assert.Equal(2, lookup['a'].Count);
        lookup['c'].Add("cherry");
        Assert.Contains("cherry", words);
        lookup['a'].Clear();
        Assert.Equal(new[] { "banana", "cherry" }, words);
        // Additions to the source reach the matching group. A key whose group has been emptied is
        // no longer contained.
        words.Add("blueberry");
        Assert.Equal(new[] { "banana", "blueberry" }, lookup['b']);
        Assert.False(lookup.Contains('a'));
    }

    /// <summary>
    /// NoInlining keeps view construction in its own stack frame, so only the returned pair stays
    /// referenced from the test method when it forces a collection. The mapped view converts ints
    /// to strings and back with int.Parse, and the filtered view keeps odd values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static (MappedCollection<string, int>, FilteredObservableCollection<int>) MakeViews(ObservableCollection<int> input) =>
        (new MappedCollection<string, int>(i => i.ToString(), s => int.Parse(s), input), new FilteredObservableCollection<int>(input, x => x % 2 == 1));

    [Fact]
    public void MappedAndFilteredViewsWorkBothWaysAfterACollection()
    {
        var input = new ObservableCollection<int> { 1, 2, 3 };
        var (mapped, filtered) = MakeViews(input);
        // A full collection with finalizers run comes before the source changes. This checks that
        // the views the test still holds keep receiving updates.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        input.Add(5);
        Assert.Equal(new[] { "1", "2", "3", "5" }, mapped);
        Assert.Equal(new[] { 1, 3, 5 }, filtered);
        // Inserting "9" into the mapped view parses it and puts 9 at index 0 of the source.
        mapped.Insert(0, "9");
        Assert.Equal(new[] { 9, 1, 2, 3, 5 }, input);
        // Filtered index 1 shows the source item 1, which is at source index 1, so 7 is inserted
        // there. The even value 4 would not pass the filter and is refused.
        filtered.Insert(1, 7);
        Assert.Equal(new[] { 9, 7, 1, 2, 3, 5 }, input);
        Assert.Equal(new[] { 9, 7, 1, 3, 5 }, filtered);
        Assert.Throws<ArgumentException>(() => filtered.Add(4));
    }

    [Fact]
    public void ResettableCollectionsResetInOneEvent()
    {
        // Reset with true is expected to raise only the minimal change events; going from a, b, c
        // to a, c that is a single Remove.
        var collection = new ResettableCollection<string> { "a", "b", "c" };
        var events = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (s, e) => events.Add(e.Action);
        collection.Reset(new[] { "a", "c" }, true);
        Assert.Equal(new[] { NotifyCollectionChangedAction.Remove }, events);
        // The new contents are a lazy query over the collection itself, and the result must still
        // be c. The contents are therefore read in full before the collection changes. After these
        // resets without the flag, the last event is a Reset.
        collection.Reset(collection.Where(s => s != "a"));
        Assert.Equal(new[] { "c" }, collection);
        collection.Reset(collection);
        Assert.Equal(new[] { "c" }, collection);
        Assert.Equal(NotifyCollectionChangedAction.Reset, events.Last());
        // Each pass over this source dequeues, so it can be enumerated only once. The diffing
        // reset must still end with x, y, z.
        var onePass = new Queue<string>(new[] { "x", "y", "z" });
        collection.Reset(Enumerable.Range(0, 3).Select(_ => onePass.Dequeue()), true);
        Assert.Equal(new[] { "x", "y", "z" }, collection);
        // ResetOnlyCollection refuses single-item edits; only Reset changes its contents.
        var resetOnly = new ResetOnlyCollection<int>();
        Assert.Throws<NotSupportedException>(() => resetOnly.Add(1));
        resetOnly.Reset(new[] { 1, 2 });
        Assert.Equal(new[] { 1, 2 }, resetOnly);
    }

    [Fact]
    public void WeakListenersStopWhenTheirHandleIsDisposed()
    {
        var person = new Person();
        int hits = 0, values = 0;
        // The first listener fires without the value, and the second receives the new Name.
        // Setting xy gives one hit and adds its length, 2, while the Age change triggers neither.
        // After the handles are disposed, the later Name change and Add are not counted, so the
        // totals stay 1, 2, 1.
        var handle = WeakPropertyChangedListener.Attach(() => person.Name, () => hits++);
        var valueHandle = WeakPropertyChangedListener.Attach(() => person.Name, name => values += name.Length);
        var collection = new ObservableCollection<int>();
        int collectionHits = 0;
        var collectionHandle = WeakCollectionChangedListener.Attach(collection, (s, e) => collectionHits++);
        person.Name = "xy";
        person.Age = 1;
        collection.Add(1);
        handle.Dispose();
        valueHandle.Dispose();
        collectionHandle.Dispose();
        person.Name = "y";
        collection.Add(2);
        Assert.Equal((1, 2, 1), (hits, values, collectionHits));
    }

    [Fact]
    public async Task NotifiersCoalesceAndSignal()
    {
        int calls = 0;
        // Three quick Notify calls with a 50 ms interval should collapse into one callback. The
        // loops poll for up to about two seconds instead of sleeping a fixed time. The extra 100
        // ms wait checks that no second callback follows. Interlocked and Volatile keep the
        // counter consistent across threads.
        using (var notifier = new RateLimitedNotifier(() => Interlocked.Increment(ref calls), TimeSpan.FromMilliseconds(50)))
        {
            notifier.Notify();
            notifier.Notify();
            notifier.Notify();
            for (int i = 0; i < 100 && Volatile.Read(ref calls) == 0; i++)
                await Task.Delay(20);
            await Task.Delay(100);
            Assert.Equal(1, Volatile.Read(ref calls));
            // One later Notify, made after the first callback, produces exactly one more call.
            notifier.Notify();
            for (int i = 0; i < 100 && Volatile.Read(ref calls) == 1; i++)
                await Task.Delay(20);
            Assert.Equal(2, Volatile.Read(ref calls));
        }

        // WaitAsync completes on the next Notify, and the five-second bound keeps a failure from
        // hanging the test. A wait begun after that Notify is still pending, so the signal is not
        // kept for later waiters.
        var signal = new AsyncNotifier();
        var first = signal.WaitAsync();
        Assert.False(first.IsCompleted);
        signal.Notify();
        await first.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(signal.WaitAsync().IsCompleted);
    }

    [Fact]
    public void NotifyPropertyChangedBaseRaisesThePropertyName()
    {
        // Each notification carries its own property name, in assignment order.
        var person = new Person();
        var names = new List<string>();
        person.PropertyChanged += (s, e) => names.Add(e.PropertyName);
        person.Name = "n";
        person.Age = 2;
        Assert.Equal(new[] { "Name", "Age" }, names);
    }
}
