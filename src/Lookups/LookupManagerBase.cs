#nullable enable

namespace Elvatra.Common.Lookups;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Elvatra.Common.Utility;

public abstract partial class LookupManagerBase {
#region properties and fields
    
    /// <summary>
    /// Marks the start of a saved cache; ReadHeader rejects any stream whose first eight bytes do
    /// not match it, so changing it invalidates every existing cache file.
    /// </summary>
    private const long MagicBytes = 5477936630583727104L;

    /// <summary>
    /// Upper bound accepted by SpecifiedTimerInterval; a System.Threading.Timer due time cannot
    /// exceed about 49.7 days, so larger values would fail when the timer is armed.
    /// </summary>
    private static readonly TimeSpan maxSupportedTimerInterval = TimeSpan.FromDays(49);
    private static readonly TimeSpan maxTimerInterval = TimeSpan.FromDays(1);
    private readonly int mainThreadManagedThreadId;
    private readonly SynchronizationContext? synchronizationContext;

    private static readonly LookupRefreshOptions defaultOptions = new LookupRefreshOptions();
        
    /// <summary>
    /// Zero is allowed by the setter's range check.
    /// </summary>
    private TimeSpan specifiedTimerInterval;
    private System.Threading.Timer? timer;
    private bool isCurrentRequestLongPolling;
    private TimeSpan currentTimerInterval;
    private DateTime lastRefreshUtc;
    private bool awaitingFullRefresh;
    private int waiterCount;

    /// <summary>
    /// Shared by every caller of RefreshAsync that joins an existing refresh; cleared only when the
    /// last waiter leaves.
    /// </summary>
    private Task<LookupRefreshResult>? currentTask;
    /// <summary>
    /// Points at the source of the most recent request so a newer refresh can cancel a hanging long
    /// poll.
    /// </summary>
    private CancellationTokenSource? latestRequestCts;

    /// <summary>
    /// Refreshes must then run on the creating thread, and the timer posts to its context.
    /// </summary>
    protected LookupManagerBase()
    {
        this.mainThreadManagedThreadId = Environment.CurrentManagedThreadId;
        this.synchronizationContext = SynchronizationContext.Current;
        this.AttachToApplicationExitEvent();
    }

    protected abstract LookupModelBase LookupModelInstance { get; }

    protected abstract void AttachToApplicationExitEvent();
    protected abstract Task<byte[]> GetUpdatesAsync(bool canUseLongPolling, byte[] updateRequestData, CancellationToken cancellationToken);

    protected virtual bool CanDownloadUpdates => true;

    protected SynchronizationContext? SynchronizationContext => this.synchronizationContext;
    
    public TimeSpan SpecifiedTimerInterval {
        get { return this.specifiedTimerInterval; }
        
        set {
            // Throws for negative values or values above 49 days.
            Param.RequireInRange(value, "value", TimeSpan.Zero, LookupManagerBase.maxSupportedTimerInterval);
            this.specifiedTimerInterval = value;
            // A new interval takes effect through the back-off calculation rather than by
            // restarting the timer here.
            this.BackOffTimer();
        }
    }

    public TimeSpan CurrentTimerInterval => this.currentTimerInterval;

    public bool IsRefreshInProgress =>
        this.currentTask != null &&
        !this.currentTask.IsCompleted;

    public abstract string InstanceName { get; }
    public abstract string ApplicationName { get; }
    protected virtual string VersionInformation { get; } = string.Empty;

    /// <summary>
    /// Writes magic bytes, last refresh time and version, in the order ReadHeader expects them.
    /// </summary>
    protected virtual void WriteHeader(Stream stream)
    {
        Param.RequireNotNull(stream, nameof(stream));

        // Leaves the stream open because the model's data is written after the header.
        using var writer = new ExtendedBinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        
        writer.Write(LookupManagerBase.MagicBytes);
        writer.Write(this.lastRefreshUtc);
        writer.Write(this.VersionInformation);
    }
    
    // return true if stream follows
    protected virtual bool ReadHeader(Stream stream)
    {
        Param.RequireNotNull(stream, nameof(stream));

        using var reader = new ExtendedBinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magicBytes = reader.ReadInt64();
        
        if (magicBytes != LookupManagerBase.MagicBytes)
        {
            this.LogDebug($"Saved lookups magic bytes mismatch (saved: {magicBytes} expected: {LookupManagerBase.MagicBytes})");
            return false;
        }

        // Kept only once the version matches, so a rejected cache leaves the refresh time alone.
        var lastRefreshUtc = reader.ReadDateTime();
        var version = reader.ReadString();
        
        if (version != this.VersionInformation)
        {
            this.LogDebug("Cached lookups were for a different version" +
                $" ('{version}' vs '{this.VersionInformation}'), ignoring");
            return false;
        }
        
        this.lastRefreshUtc = lastRefreshUtc;
        return true;
    }
#endregion properties and fields

    /// <summary>
    /// async void because the timer needs a void callback; an exception rethrown here has no
    /// awaiting task to observe it.
    /// </summary>
    private async void OnTimerCallback(object? state)
    {
        try
        {
            // Timer-driven refreshes may long poll and, with default options otherwise, may join a
            // refresh already running.
            await this.RefreshAsync(new LookupRefreshOptions { CanUseLongPolling = true }).ConfigureAwait(true);
        }
        catch (LookupUpdateException ex)
        {
            this.HandleBackgroundRefreshException(ex);
        }
        catch (Exception ex)
        {
            // when **testing** we want to see this. HandleBackgroundRefreshException looks ugly in the debugger.
            this.LogExceptionAsError("Error refreshing lookups", ex);

            // previously we didn't have to worry about this being fatal because we didn't support long polling - refreshes happened hourly
            // now we are long polling, if these unhandled background exceptions are impacting things - we need to handle them properly
            throw;
        }
    }

    /// <summary>
    /// Must be called on the main thread; waiterCount and currentTask are touched without locking
    /// and rely on that.
    /// </summary>
    public async Task<LookupRefreshResult> RefreshAsync(LookupRefreshOptions? options)
    {
        this.CheckOnMainThread();
        
        // A null options value means: no full refresh, no long polling, no joining an existing
        // refresh.
        options ??= LookupManagerBase.defaultOptions;

        // Counts every caller inside this method; the finally block discards currentTask only when
        // the count returns to zero.
        this.waiterCount++;
        
        try
        {
            // A caller that must not long poll cannot join a long-polling request, since that
            // request may not answer until the server has changes.
            if (this.currentTask == null ||
                !options.CanJoinExistingRefresh ||
                (this.isCurrentRequestLongPolling && !options.CanUseLongPolling)
            )
            {
                // start new task if no existing task or can't join existing task or want to long poll but existing is not
                var newTcs = new TaskCompletionSource<LookupRefreshResult>(TaskCreationOptions.RunContinuationsAsynchronously);

                // ***** STORE NEW TASK AS CURRENT IMMEDIATELY, SO NOTHING STARTS A REFRESH BETWEEN AWAITS
                this.currentTask = newTcs.Task;

                // cancel any hanging long poll request, started from any prior refresh attempt
                if (this.latestRequestCts != null)
                {
                    try
                    {
                        // Cancelling makes the earlier RefreshCoreAsync return null, so a
                        // superseded refresh completes without touching the timer or backing off.
                        this.latestRequestCts.Cancel();
                    }
                    catch (Exception exx)
                    {
                        this.LogExceptionAsError("Exception in latestRequestCts.Cancel()", exx);
                    }
                }
            
                try
                {
                    var result = await this.RefreshCoreAsync(options, isSecondRefresh: false)
                        .ConfigureAwait(true); // return to main thread for continuation

                    newTcs.SetResult(result);
                }
                catch (OperationCanceledException)
                {
                    newTcs.SetCanceled();
                }
                catch (Exception ex)
                {
                    // Only the refresh still registered as current reports its own failure; a
                    // replaced one is cancelled so its waiters move on to the newer task.
                    if (ReferenceEquals(newTcs.Task, this.currentTask))
                    {
                        newTcs.SetException(ex);
                    }
                    else
                    {
                        // if it throws inside this block and currentTask != newTask, currentTask indicates it should be discarded
                        // use setcanceled which will throw TaskCanceledException
                        newTcs.SetCanceled();
                    }
                }

                // no need anymore
                newTcs = null;
            } //if (this.currentTask == null || !options.CanJoinExistingRefresh || (this.isCurrentRequestLongPolling && !options.CanUseLongPolling) )

            // two callers may be awaiting this
            // they will both return the result the same
            while (true)
            {
                // Captured so that, after the await, a replacement of currentTask by a newer
                // refresh can be detected.
                var previousTask = this.currentTask;
                try
                {
                    await this.currentTask.ConfigureAwait(true);
                }
                catch (Exception)
                {
                    if (!ReferenceEquals(previousTask, this.currentTask))
                    {
                        // superseded by a newer refresh - ignore and wait on that one instead
                    }
                    else
                    {
                        // pass through the error
                        throw;
                    }
                }
                
                if (!ReferenceEquals(previousTask, this.currentTask))
                {
                    // a newer refresh replaced the current one, wait on that instead
                    continue;
                }
                
                // Re-awaited to hand back the result, or rethrow the failure, of the task that
                // stayed current.
                return await this.currentTask.ConfigureAwait(true);
            }
        }
        finally
        {
            this.waiterCount--;
            
            // Zero waiters means nobody can still join, so the next call starts a fresh request.
            if (this.waiterCount == 0)
            {
                this.currentTask = null;
            }
        }
    }

    /// <summary>
    /// Runs one request and, when the model reports inconsistencies, at most one follow-up request
    /// with default options.
    /// </summary>
    public async Task<LookupRefreshResult> RefreshCoreAsync(LookupRefreshOptions? options, bool isSecondRefresh)
    {
        Param.RequireNotNull(options, nameof(options));
        
        this.CheckOnMainThread();
        
        if (!this.CanDownloadUpdates)
        {
            this.LogDebug("CanDownloadUpdates returned false, lookups not updated");
            return LookupRefreshResult.CouldNotUpdate;
        }
        
        // The timer stays stopped during the request and is restarted only after success or a
        // communication failure.
        this.StopTimer();
        
        // going to remain in the awaitingFullRefresh state until we get data back from the server.
        this.awaitingFullRefresh |= options.ForceFullRefresh;

        // this is a client instance member, not a per-request value
        this.isCurrentRequestLongPolling = options.CanUseLongPolling;

        var requestBytes = this.awaitingFullRefresh
            ? this.LookupModelInstance.CreateForceFullUpdateRequests()
            : this.LookupModelInstance.CreateUpdateRequests();

        var requestStartUtc = DateTime.UtcNow;

        // reference so we can mark it as the latest and then overwrite latest with a new instance
        // will still have a reference to the older one until we finish, so easy to check if superceded
        var latestRequestCts = this.latestRequestCts = new CancellationTokenSource();

        byte[] updateResponseBytes;
        
        try
        {
            updateResponseBytes = await this.GetUpdatesAsync(options.CanUseLongPolling, requestBytes, latestRequestCts.Token).ConfigureAwait(true);
            
            if (latestRequestCts.IsCancellationRequested)
            {
                // request got cancelled while executing, means a longpolling request was cancelled to start a new request
                return null!;
            }
        }
        catch (Exception ex)
        {
            if (latestRequestCts.IsCancellationRequested)
            {
                // do not backoff timers or log any exceptions
                return null!;
            }

            // Lengthens the interval before restarting, so repeated failures poll less often.
            this.BackOffTimer();
            
            // server isn't available, try again on the next request (already backed off)
            this.StartTimer();
            
            throw new LookupCommunicationException(ex);
        }
        finally
        {
            // Leaves a newer request's source alone, since that one may still need cancelling.
            if (ReferenceEquals(this.latestRequestCts, latestRequestCts))
            {
                this.latestRequestCts = null;
            }

            latestRequestCts.Dispose();
        }
        
        // The awaits above resume on the captured context, so this should still hold; it fails
        // fast if that stops being true.
        this.CheckOnMainThread();
        
        // if long polling timer hasn't expired
        if (updateResponseBytes.Length > 0)
        {
            using var responseStream = new MemoryStream(updateResponseBytes);
            this.LookupModelInstance.MergeUpdates(responseStream);
        }

        // regardless of whether there were updates or not, last refresh time is updated and will be saved to disk
        this.lastRefreshUtc = requestStartUtc;

        // ReSharper disable once InvertIf
        if (this.LookupModelInstance.HasAnyNeedingFullUpdate)
        {
            // A full refresh that still leaves inconsistencies cannot be fixed by retrying, so it
            // fails here.
            if (this.awaitingFullRefresh)
            {
                throw new InvalidOperationException("inconsistencies remain after full refresh");
            }
            else if (isSecondRefresh)
            {
                throw new InvalidOperationException("inconsistencies remain after second refresh");
            }
            else
            {
                // need another update
                this.LogDebug("Lookup Model has inconsistencies that require additional updates");
                
                // Runs at most once because isSecondRefresh makes the next inconsistency throw
                // instead.
                return
                    await this.RefreshCoreAsync(defaultOptions, isSecondRefresh: true).ConfigureAwait(true);
            }
        }

        // Cleared only once a response merged with no inconsistencies left.
        this.awaitingFullRefresh = false;

        var gotUpdates = updateResponseBytes.Length > 0;
        
        await this.AfterRefreshCompleteAsync(gotUpdates).ConfigureAwait(true);
        
        // Success resets back-off before the timer restarts, so the next wait uses the specified
        // interval.
        this.ResetTimerBackOff();
        this.StartTimer();

        // even if no updates from the server, we are still up-to-date
        return gotUpdates ? LookupRefreshResult.GotUpdates : LookupRefreshResult.AlreadyUpToDate;
    }
    
    protected virtual string LookupFileName { get; }

    public void SaveLookups() {
        // With no data loaded, the existing cache file is kept rather than overwritten with an
        // empty one.
        if (!this.LookupModelInstance.IsAnyDataLoaded) {
            // if not data, then perhaps this data will load at some point, and we don't really want to overwrite the file.
            // sometimes the cache isn't used, but if it is used, we don't want to clear our cache on exit because no data loaded...
            // more of an issue with experimentation (i.e. unhandled exception results in no lookups loaded) than a real world production issue
            return;
        }
        
        try {
            using var stream = this.OpenCacheForWrite();
            // Exceptions are logged and swallowed, so a failed save never interrupts the caller.
            this.SaveLookups(stream);
        } catch (Exception ex) {
            this.LogExceptionAsInformation("Error opening lookup cache for write, ignoring", ex);
        }
    }

    public void SaveLookups(Stream stream) {
        if (!this.LookupModelInstance.IsAnyDataLoaded) {
            // if not data, then perhaps this data will load at some point, and we don't really want to overwrite the file.
            // sometimes the cache isn't used, but if it is used, we don't want to clear our cache on exit because no data loaded...
            // more of an issue with experimentation (i.e. unhandled exception results in no lookups loaded) than a real world production issue
            return;
        }
        
        try {
            if (stream == null) {
                this.LogDebug("No stream to save cached lookups");
                return;
            }

            this.WriteHeader(stream);
            this.LookupModelInstance.SerializeData(stream);
            this.LogDebug("Successfully saved cached lookups" + FormatPosition(stream));
        } catch (Exception ex) {
            this.LogExceptionAsInformation("Error saving cached lookups, ignoring", ex);
        }
    }

    // call this function if you have cached lookups to load prior to the first RefreshAsync() call
    public void LoadLookups(Stream stream) {
        try {
            if (stream == null) {
                this.LogDebug("No stream to load cached lookups");
                return;
            }

            if (!this.ReadHeader(stream)) {
                // file version mixmatch, schema magic bytes mixmatch, etc.
                // just silently load the model, then we'll eventually get a response and we can write the file later
                return;
            }
            
            // Reads the rest of the stream after the header as ordinary update data.
            this.LookupModelInstance.MergeUpdates(stream);
            this.LogDebug("Successfully loaded cached lookups" + FormatPosition(stream));
        } catch (Exception ex) {
            this.LogExceptionAsInformation("Error loading cached lookups, ignoring", ex);
            this.LookupModelInstance.Clear();
        }
    }

    public void LoadLookups() {
        try {
            using var stream = this.OpenCacheForRead();
            this.LoadLookups(stream);
        } catch (Exception ex) {
            this.LogExceptionAsInformation("Error opening lookup cache for read, ignoring", ex);
        }
    }

    
    public void ClearSavedData()
    {
        var fi = this.GetCacheFile();
        if (fi != null) {
            try {
                fi.Delete();
            } catch (Exception ex) {
                this.LogExceptionAsError("Error deleting cached data (filename = " + fi.FullName + "), ignoring", ex);
            }
        }
        this.LookupModelInstance.Clear();
    }
    
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDictionary<string, string> DebuggingInformation => this.LookupModelInstance.DebuggingInformation;

    /// <summary>
    /// Measured from the time the last successful request started, or from the cached header value
    /// after a load.
    /// </summary>
    public TimeSpan ApproximateAge => DateTime.UtcNow - this.lastRefreshUtc;

    private void CheckOnMainThread()
    {
        if (Environment.CurrentManagedThreadId != this.mainThreadManagedThreadId)
        {
            throw new InvalidOperationException("Lookups must be refreshed on the thread that created the lookup manager");
        }
    }

    /// <summary>
    /// Arms the timer once with the current interval. Its callback is posted to the captured
    /// context, so the refresh runs on the main thread; without a context there is no timer.
    /// </summary>
    private void StartTimer()
    {
        var context = this.synchronizationContext;
        if (context == null)
        {
            return;
        }

        this.timer ??= new System.Threading.Timer(_ => context.Post(this.OnTimerCallback, null));
        this.timer.Change(this.currentTimerInterval, Timeout.InfiniteTimeSpan);
    }

    private void StopTimer()
    {
        this.timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Doubles the interval, from at least a second, up to a day; never below the specified
    /// interval.
    /// </summary>
    private void BackOffTimer()
    {
        var doubled = TimeSpan.FromTicks(Math.Max(this.currentTimerInterval.Ticks, TimeSpan.TicksPerSecond) * 2);
        var backedOff = doubled < LookupManagerBase.maxTimerInterval ? doubled : LookupManagerBase.maxTimerInterval;
        this.currentTimerInterval = backedOff > this.specifiedTimerInterval ? backedOff : this.specifiedTimerInterval;
    }

    private void ResetTimerBackOff()
    {
        this.currentTimerInterval = this.specifiedTimerInterval;
    }

    protected virtual void HandleBackgroundRefreshException(LookupUpdateException ex)
    {
        this.LogExceptionAsInformation("Background lookup refresh failed", ex);
    }

    protected virtual void LogDebug(string message)
    {
        System.Diagnostics.Debug.WriteLine(message);
    }

    protected virtual void LogExceptionAsError(string message, Exception ex)
    {
        System.Diagnostics.Trace.TraceError(message + ": " + ex);
    }

    protected virtual void LogExceptionAsInformation(string message, Exception ex)
    {
        System.Diagnostics.Trace.TraceInformation(message + ": " + ex);
    }

    protected virtual Task AfterRefreshCompleteAsync(bool gotUpdates)
    {
        return Task.CompletedTask;
    }

    private Stream? OpenCacheForWrite()
    {
        var file = this.GetCacheFile();
        if (file == null)
        {
            return null;
        }

        file.Directory!.Create();
        return file.Open(FileMode.Create, FileAccess.Write, FileShare.None);
    }

    private Stream? OpenCacheForRead()
    {
        var file = this.GetCacheFile();
        return file != null && file.Exists ? file.OpenRead() : null;
    }

    /// <summary>
    /// The cache file under the local application data folder, by application and instance name;
    /// none when LookupFileName is null.
    /// </summary>
    private FileInfo? GetCacheFile()
    {
        if (this.LookupFileName == null)
        {
            return null;
        }

        return new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            this.ApplicationName, this.InstanceName, this.LookupFileName));
    }

    private static string FormatPosition(Stream stream)
    {
        return stream.CanSeek ? " (position " + stream.Position + ")" : string.Empty;
    }
}
