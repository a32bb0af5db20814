/*
 * Immutable benchmark settings: the minimum duration a calibration batch must exceed, the fraction
 * of leading batches discarded as warmup, and the total time that sets the batch count.
 */
using System.Collections.Immutable;

namespace Elvatra.Common.Benchmarking;

public class BenchmarkConfig
{
  private static BenchmarkConfig @default = new BenchmarkConfig(TimeSpan.FromMilliseconds(100), 0.1, TimeSpan.FromSeconds(5));

  private readonly TimeSpan minBatchRuntime;
  /// <summary>
  /// Not range-checked here; Benchmark multiplies it by the batch count and truncates.
  /// </summary>
  private readonly double warmupFraction;
  private readonly TimeSpan targetTotalRuntime;

  public BenchmarkConfig(TimeSpan minBatchRuntime, double warmupFraction, TimeSpan targetTotalRuntime)
  {
    this.minBatchRuntime = minBatchRuntime;
    this.warmupFraction = warmupFraction;
    this.targetTotalRuntime = targetTotalRuntime;
  }

  /// <summary>
  /// 100 ms batches over 5 s, so about 50 batches, of which the first tenth is warmup.
  /// </summary>
  public static BenchmarkConfig Default => @default;

  public TimeSpan MinBatchRuntime => minBatchRuntime;

  public double WarmupFraction => warmupFraction;

  public TimeSpan TargetTotalRuntime => targetTotalRuntime;

}
