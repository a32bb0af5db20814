/*
 * Times a synchronous or asynchronous action and turns the timings into BenchmarkResults. RunAsync
 * first has BenchmarkBatchInfo calibrate how many iterations make one batch outlast the configured
 * minimum. It then sizes the number of batches to fill the target total time and times each batch
 * with Stopwatch timestamps. Finally it drops the leading warmup share and converts each batch to
 * time per iteration. Exactly one of action and asyncAction is set, by whichever constructor was
 * used, and RunBatchAsync dispatches on it.
 */
using Elvatra.Common.Utility;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Benchmarking;

public class Benchmark
{
  private readonly string name;
  private readonly Action? action;
  private readonly Func<Task>? asyncAction;
  private readonly BenchmarkConfig config;

  public Benchmark(string name, Action action, BenchmarkConfig config = null)
  {
    Param.RequireNotNull(name, nameof(name));
    Param.RequireNotNull(action, nameof(action));

    this.name = name;
    this.action = action;
    this.config = config ?? BenchmarkConfig.Default;
  }

  public Benchmark(string name, Func<Task> asyncAction, BenchmarkConfig config = null)
  {
    Param.RequireNotNull(name, nameof(name));
    Param.RequireNotNull(asyncAction, nameof(asyncAction));

    this.name = name;
    this.asyncAction = asyncAction;
    this.config = config ?? BenchmarkConfig.Default;
  }

  public string Name => name;

  public async Task<BenchmarkResults> RunAsync()
  {
    // Calibration reuses TimeBatchAsync, so its runs execute the action too; the returned batch
    // time belongs to the final, accepted iteration count.
    var batchInfo = await BenchmarkBatchInfo.GetBatchInfo(
      config.MinBatchRuntime,
      TimeBatchAsync);

    var batchCount = batchInfo.GetBatchCount(config.TargetTotalRuntime);
    // When the target total time fits only one calibrated batch, the calibration timing becomes
    // the sole sample and no further batches run.
    if (batchCount == 1)
    {
      return BenchmarkResults.FromTimespanTicks(name, new List<double>
      {
        batchInfo.GetApproximateTimePerIteration()
      });
    }

    var results = await RunCoreAsync(batchInfo, batchCount);

    // Truncated toward zero: with 41 batches and a fraction of 0.1, 4.1 becomes 4, so 37 samples
    // remain.
    var warmupStart = (int)(config.WarmupFraction * batchCount);
    // Each batch total is converted from Stopwatch units to TimeSpan ticks and divided by the
    // iteration count, so every sample is the time of one iteration.
    return BenchmarkResults.FromTimespanTicks(name, results
      .Skip(warmupStart)
      .Select(x => x * TimeSpan.TicksPerSecond / (double)System.Diagnostics.Stopwatch.Frequency / batchInfo.IterationCount)
      .ToList());
  }

  private async Task<long[]> RunCoreAsync(
    BenchmarkBatchInfo batchInfo,
    int batchCount)
  {
    var batchResults = new long[batchCount];
    for (int i = 0; i < batchResults.Length; i++)
    {
      batchResults[i] = await TimeBatchAsync(batchInfo.IterationCount);
    }

    return batchResults;
  }


  public static async Task RunBatch(Func<Task> asyncAction, int count)
  {
    for (int i = 0; i < count; i++)
    {
      await asyncAction();
    }
  }

  private async Task RunBatchAsync(int count)
  {
    if (action != null)
    {
      // The synchronous overload runs to completion before returning, so there is nothing to await
      // here.
      RunBatch(action, count);
      return;
    }

    await RunBatch(asyncAction!, count);
  }

  public static void RunBatch(Action action, int count)
  {
    for (var i = 0; i < count; i++)
    {
      action();
    }
  }

  private async ValueTask<long> TimeBatchAsync(int iterationCount)
  {
    Thread.Yield();

    // run once (not measured)
    if (iterationCount > 1)
    {
      await RunBatchAsync(1);
    }

    // Only the runs between the two timestamps count, so the result is raw Stopwatch ticks for the
    // whole batch, which the caller converts.
    var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    await RunBatchAsync(iterationCount);
    return System.Diagnostics.Stopwatch.GetTimestamp() - timestamp;
  }
}
