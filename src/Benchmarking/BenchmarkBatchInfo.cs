namespace Elvatra.Common.Benchmarking;

    internal partial class BenchmarkBatchInfo
    {
      /// <summary>
      /// Timing of the batch that first exceeded the target during calibration.
      /// </summary>
      private readonly long approxStopwatchTicksPerBatch;
      private readonly double stopwatchTicksToIterationTimeSpanTicks;
      private readonly int iterationCount;

      public int IterationCount => iterationCount;

      public static async Task<BenchmarkBatchInfo> GetBatchInfo(
        TimeSpan targetBatchTime,
        Func<int, ValueTask<long>> runBatch)
      {
        // Stopwatch units are platform dependent, so the target is converted before comparing.
        var targetBatchNativeTime = ToStopwatchTicks(targetBatchTime);
        var iterationCount = 1;
        while (true)
        {
          var approxStopwatchTicksPerBatch = await runBatch(iterationCount);
          if (approxStopwatchTicksPerBatch > targetBatchNativeTime)
          {
            return new BenchmarkBatchInfo(
              iterationCount,
              approxStopwatchTicksPerBatch);
          }

          // Doubling gives 1, 2, 4, 8 and so on; the first count whose batch exceeds the target is
          // kept, so it is at most about twice the needed count.
          iterationCount *= 2;
        }
      }
    }
