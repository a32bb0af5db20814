using System.Collections.Immutable;

namespace Elvatra.Common.Benchmarking;

/// <summary>
/// Settings for a run: minimum batch duration, warmup fraction and target total duration.
/// </summary>
public class BenchmarkConfig
{
  private static BenchmarkConfig @default;

  private readonly TimeSpan minBatchRuntime;
  /// <summary>
  /// Fraction of batches dropped from the front, expected in the range 0 to 1.
  /// </summary>
  private readonly double warmupFraction;
  private readonly TimeSpan targetTotalRuntime;

  public static BenchmarkConfig Default { get; }

  public TimeSpan MinBatchRuntime => minBatchRuntime;

  public double WarmupFraction => warmupFraction;

  public TimeSpan TargetTotalRuntime => targetTotalRuntime;

}
