/*
 * Calibrates batch size by doubling the iteration count until one timed batch exceeds a target
 * duration, then keeps that count and that batch's Stopwatch time. Benchmark passes its batch
 * timer as runBatch. It later asks how many such batches fit a total time or, when only one fits,
 * for the per-iteration time from calibration itself.
 */
namespace Elvatra.Common.Benchmarking;

    internal partial class BenchmarkBatchInfo
    {
      private readonly long approxStopwatchTicksPerBatch;
      private readonly double stopwatchTicksToIterationTimeSpanTicks;
      private readonly int iterationCount;

      public int IterationCount => iterationCount;

      private BenchmarkBatchInfo(int iterationCount, long approxStopwatchTicksPerBatch)
      {
        this.iterationCount = iterationCount;
        this.approxStopwatchTicksPerBatch = approxStopwatchTicksPerBatch;
        // Converts a whole batch's Stopwatch ticks to TimeSpan ticks per iteration: with a
        // Frequency of 1,000,000,000 and 8 iterations, 4,000,000 Stopwatch ticks give 4,000,000 ×
        // 0.01 / 8 = 5,000 TimeSpan ticks.
        this.stopwatchTicksToIterationTimeSpanTicks = TimeSpan.TicksPerSecond / (double)System.Diagnostics.Stopwatch.Frequency / iterationCount;
      }

      public static long ToStopwatchTicks(TimeSpan timeSpan)
      {
        return (long)(timeSpan.Ticks * (double)System.Diagnostics.Stopwatch.Frequency / TimeSpan.TicksPerSecond);
      }

      /// <summary>
      /// How many batches of the calibrated size fill the target time; at least one.
      /// </summary>
      public int GetBatchCount(TimeSpan targetTotalRuntime)
      {
        // Integer division truncates. The inner Max guards against a zero calibration time, and
        // the outer one returns 1 when the target is shorter than a batch.
        return (int)Math.Max(1, Math.Min(int.MaxValue, ToStopwatchTicks(targetTotalRuntime) / Math.Max(1, approxStopwatchTicksPerBatch)));
      }

      /// <summary>
      /// TimeSpan ticks per iteration in the calibration batch.
      /// </summary>
      public double GetApproximateTimePerIteration()
      {
        return approxStopwatchTicksPerBatch * stopwatchTicksToIterationTimeSpanTicks;
      }

      public static async Task<BenchmarkBatchInfo> GetBatchInfo(
        TimeSpan targetBatchTime,
        Func<int, ValueTask<long>> runBatch)
      {
        var targetBatchNativeTime = ToStopwatchTicks(targetBatchTime);
        var iterationCount = 1;
        while (true)
        {
          var approxStopwatchTicksPerBatch = await runBatch(iterationCount);
          // The comparison is strictly greater, so the returned batch always took longer than the
          // target; counts run 1, 2, 4, 8 and so on.
          if (approxStopwatchTicksPerBatch > targetBatchNativeTime)
          {
            return new BenchmarkBatchInfo(
              iterationCount,
              approxStopwatchTicksPerBatch);
          }

          iterationCount *= 2;
        }
      }
    }
