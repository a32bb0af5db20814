/*
 * Drives LookupManagerBase through a subclass that talks to FakeLookupServer directly. The tests
 * cover refreshes that get data, get nothing and fail, a forced full refresh, and saving and
 * loading through streams and through a cache file. Every test runs on one thread with no
 * synchronization context, so blocking on RefreshAsync does not deadlock. The server records each
 * request, so the tests can check the row and table versions sent.
 */
using Elvatra.Common.Lookups;
using Xunit;

namespace Elvatra.Common.Tests;

public class LookupManagerTests
{
    class DemoManager : LookupManagerBase
    {
        readonly FakeLookupServer server;
        readonly string versionInformation;
        readonly string fileName;
        readonly string applicationName;

        /// <summary>
        /// The base constructor runs before this body, so these fields are still unset while it
        /// runs.
        /// </summary>
        public DemoManager(FakeLookupServer server, string versionInformation = "v1", string fileName = null, string applicationName = "Elvatra.Common.Tests")
        {
            this.server = server;
            this.versionInformation = versionInformation;
            this.fileName = fileName;
            this.applicationName = applicationName;
        }

        /// <summary>
        /// Initializers run before the base constructor, so Model already exists if the base asks
        /// for LookupModelInstance during construction.
        /// </summary>
        public DemoModel Model { get; } = new();
        /// <summary>
        /// Counts calls to AttachToApplicationExitEvent. The first test expects exactly one after
        /// construction.
        /// </summary>
        public int ExitAttachCount;

        protected override LookupModelBase LookupModelInstance => Model;
        protected override void AttachToApplicationExitEvent() => ExitAttachCount++;
        /// <summary>
        /// Long polling and cancellation are ignored, and the answer comes back as an already
        /// completed task.
        /// </summary>
        protected override Task<byte[]> GetUpdatesAsync(bool canUseLongPolling, byte[] updateRequestData, CancellationToken cancellationToken)
            => Task.FromResult(server.Answer(updateRequestData));
        public override string InstanceName => "instance";
        public override string ApplicationName => applicationName;
        protected override string VersionInformation => versionInformation;
        protected override string LookupFileName => fileName;
    }

    /// <summary>
    /// The test runner's context is not the manager's main thread, so none is captured (and no
    /// timer runs); the transport answers synchronously, so every step stays on this thread.
    /// </summary>
    static FakeLookupServer NewServer()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        return new FakeLookupServer();
    }

    /// <summary>
    /// This blocks on the refresh, which works here only because nothing in the chain waits for
    /// another thread.
    /// </summary>
    static LookupRefreshResult Refresh(LookupManagerBase manager, LookupRefreshOptions options = null) => manager.RefreshAsync(options).GetAwaiter().GetResult();

    [Fact]
    public void RefreshGetsUpdatesThenNothingThenFailsAndBacksOff()
    {
        var server = NewServer();
        var manager = new DemoManager(server);
        Assert.Equal(1, manager.ExitAttachCount);

        Assert.Same(LookupRefreshResult.GotUpdates, Refresh(manager));
        Assert.True(LookupRefreshResult.GotUpdates.WasUpdated);
        Assert.Equal(new[] { "Blue", "Red" }, manager.Model.Colors.WithoutNull.Select(c => c.Name));
        // The first request asks both lookups for everything: row version 0 and an empty table
        // version.
        Assert.Equal(new[] { (0L, Guid.Empty), (0L, Guid.Empty) }, server.Requests[0].Select(r => (r.MinimumRowVersion, r.TableVersion)));

        var second = Refresh(manager);
        Assert.Same(LookupRefreshResult.AlreadyUpToDate, second);
        Assert.True(second.CouldUpdate && !second.WasUpdated);
        // Colors held row versions 1 and 2, so the next request asks from 2.
        Assert.Equal(2, server.Requests[1][0].MinimumRowVersion);

        // A new table version makes the server send the whole color table again.
        server.SetColors(new Color { ColorId = 3, Name = "Green", RowVersionAsLong = 3 });
        Assert.Same(LookupRefreshResult.GotUpdates, Refresh(manager));
        Assert.Equal("Green", manager.Model.Colors.FindByPrimaryKey(3).Name);

        server.Failure = new IOException("down");
        var before = manager.CurrentTimerInterval;
        // The IOException comes back wrapped, and each failure lengthens the timer interval.
        var failure = Assert.Throws<LookupCommunicationException>(() => Refresh(manager));
        Assert.IsType<IOException>(failure.InnerException);
        Assert.True(manager.CurrentTimerInterval > before);
        Assert.Throws<LookupCommunicationException>(() => Refresh(manager));
        Assert.True(manager.CurrentTimerInterval > TimeSpan.FromSeconds(2));
        // Fifty days lies outside the interval's accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => manager.SpecifiedTimerInterval = TimeSpan.FromDays(50));
    }

    [Fact]
    public void ForceFullRefreshAsksForEverything()
    {
        var server = NewServer();
        var manager = new DemoManager(server);
        Refresh(manager);
        Assert.Same(LookupRefreshResult.GotUpdates, Refresh(manager, new LookupRefreshOptions { ForceFullRefresh = true }));
        // A forced refresh sends row version 0 and an empty table version for every lookup, as the
        // first refresh did.
        Assert.All(server.Requests[1], r => Assert.Equal((0L, Guid.Empty), (r.MinimumRowVersion, r.TableVersion)));
        // Called from a pool thread rather than the test's own thread, the refresh is refused.
        Assert.Throws<InvalidOperationException>(() => Task.Run(() => manager.RefreshAsync(null)).GetAwaiter().GetResult());
    }

    [Fact]
    public void SavedLookupsLoadIntoAnotherManager()
    {
        var server = NewServer();
        var manager = new DemoManager(server);
        var empty = new MemoryStream();
        // With nothing loaded, saving writes no bytes.
        manager.SaveLookups(empty);
        Assert.Equal(0, empty.Length);
        Refresh(manager);
        var saved = new MemoryStream();
        manager.SaveLookups(saved);

        var loaded = new DemoManager(server);
        saved.Position = 0;
        loaded.LoadLookups(saved);
        Assert.Equal(new[] { "Blue", "Red" }, loaded.Model.Colors.WithoutNull.Select(c => c.Name));
        Assert.True(loaded.ApproximateAge < TimeSpan.FromMinutes(1));
        // The loaded table versions match the server's, so nothing new comes back.
        Assert.Same(LookupRefreshResult.AlreadyUpToDate, Refresh(loaded));

        var otherVersion = new DemoManager(server, versionInformation: "v2");
        saved.Position = 0;
        // A different VersionInformation makes the load ignore the saved data.
        otherVersion.LoadLookups(saved);
        Assert.False(otherVersion.Model.IsAnyDataLoaded);

        // Cutting off the last 10 bytes must leave the model empty rather than throw.
        var corrupt = saved.ToArray()[..^10];
        var damaged = new DemoManager(server);
        damaged.LoadLookups(new MemoryStream(corrupt));
        Assert.False(damaged.Model.IsAnyDataLoaded);
        Assert.Empty(damaged.Model.Colors.WithoutNull);
    }

    [Fact]
    public void CacheFileIsWrittenReadAndCleared()
    {
        var server = NewServer();
        // A unique application name keeps runs apart, and the finally block deletes its folder.
        var application = "Elvatra.Common.Tests." + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), application);
        try
        {
            var manager = new DemoManager(server, fileName: "lookups.bin", applicationName: application);
            Refresh(manager);
            manager.SaveLookups();
            // The file lands under LocalApplicationData, then ApplicationName, InstanceName and
            // LookupFileName.
            Assert.True(File.Exists(Path.Combine(folder, "instance", "lookups.bin")));

            var loaded = new DemoManager(server, fileName: "lookups.bin", applicationName: application);
            loaded.LoadLookups();
            Assert.Equal(2, loaded.Model.Colors.WithoutNull.Count);

            // Clearing removes the file and empties the model, and a new manager then finds
            // nothing to load.
            loaded.ClearSavedData();
            Assert.False(File.Exists(Path.Combine(folder, "instance", "lookups.bin")));
            Assert.Empty(loaded.Model.Colors.WithoutNull);
            var again = new DemoManager(server, fileName: "lookups.bin", applicationName: application);
            again.LoadLookups();
            Assert.False(again.Model.IsAnyDataLoaded);
        }
        finally
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
