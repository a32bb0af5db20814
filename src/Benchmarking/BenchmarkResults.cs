/*
 * Summarizes per-iteration timing samples. FromTimespanTicks converts samples to milliseconds,
 * sorts them and sets outliers aside with Tukey-style interquartile fences. The constructor
 * computes the mean and sample standard deviation of the remaining values and picks a display unit
 * from the mean. Percentiles, min and max are read from the filtered list. The formatted
 * properties scale values into the chosen unit, with a decimal count taken from a reference
 * value's magnitude.
 */
namespace Elvatra.Common.Benchmarking;

using Elvatra.Common.Utility;
using System.Collections.Immutable;

public partial class BenchmarkResults
{
  private readonly string benchmarkName;

  private readonly List<double> rawResults; // milliseconds per iteration, sorted, outliers included
  /// <summary>
  /// The sorted samples inside the fences, which the mean, deviation, percentiles, min and max are
  /// all computed from.
  /// </summary>
  private readonly List<double> processedResults;
  private readonly double mean;
  private readonly double standardDeviation;
  /// <summary>
  /// Multiplier from milliseconds to the display unit, for example 1000 for µs.
  /// </summary>
  private readonly double unitsPerMillisecond;
  private readonly string unit;

  private BenchmarkResults(string benchmarkName, List<double> rawResults, List<double> processedResults)
  {
    this.benchmarkName = benchmarkName;
    this.rawResults = rawResults;
    this.processedResults = processedResults;
    mean = processedResults.Average();
    // Sample standard deviation with n - 1 in the denominator; a single remaining sample gives 0
    // instead of dividing by zero.
    standardDeviation = processedResults.Count > 1
      ? Math.Sqrt(processedResults.Sum(x => (x - mean) * (x - mean)) / (processedResults.Count - 1))
      : 0;
    (unit, unitsPerMillisecond) = mean switch
    {
      >= 1000 => ("s", 0.001),
      >= 1 => ("ms", 1),
      >= 0.001 => ("µs", 1000),
      _ => ("ns", 1000000),
    };
  }

  /// <summary>
  /// Sorts the samples, given in TimeSpan ticks, and keeps them in milliseconds; samples outside
  /// 1.5 interquartile ranges of the quartiles are set aside as outliers.
  /// </summary>
  public static BenchmarkResults FromTimespanTicks(string benchmarkName, List<double> timespanTicks)
  {
    Param.RequireNotNullOrEmpty(timespanTicks, nameof(timespanTicks));

    // TimeSpan ticks to milliseconds: 5,000 ticks become 0.5.
    var sorted = timespanTicks.Select(x => x / TimeSpan.TicksPerMillisecond).Order().ToList();
    double q1 = Percentile(sorted, 25);
    double q3 = Percentile(sorted, 75);
    // With Q1 = 10 and Q3 = 12 the fence is 3, so samples from 7 to 15 inclusive are kept.
    double fence = 1.5 * (q3 - q1);
    var processed = sorted.Where(x => x >= q1 - fence && x <= q3 + fence).ToList();
    return new BenchmarkResults(benchmarkName, sorted, processed);
  }

  public TimeSpan GetNthPercentile(int percentile)
  {
    // Percentiles come from the filtered samples, not from the raw list.
    return TimeSpan.FromMilliseconds(Percentile(processedResults, percentile));
  }

  /// <summary>
  /// Linear interpolation between the two nearest ranks of a sorted list.
  /// </summary>
  private static double Percentile(List<double> sorted, double percentile)
  {
    // With 5 samples, the 25th percentile has rank 1 and is the second value. With 4 samples the
    // rank is 0.75, three quarters of the way from the first value to the second.
    double rank = percentile / 100 * (sorted.Count - 1);
    int lower = (int)Math.Floor(rank);
    int upper = (int)Math.Ceiling(rank);
    return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
  }

  /// <summary>
  /// The value in the results' unit, with enough decimals to show three significant digits of the
  /// precision reference; the unit reference is the value the unit was chosen for.
  /// </summary>
  private string FormatAppropriatelyPreciseMilliseconds(double value, double unitReference, double precisionReference, string format)
  {
    double reference = Math.Abs(Math.Min(unitReference, precisionReference) * unitsPerMillisecond);
    // Decimals follow the smaller reference in display units: 4.2 gives 2, 123 gives none and 0.05
    // gives 4, capped at 6; a zero reference gives none.
    int decimals = reference > 0 ? Math.Clamp(2 - (int)Math.Floor(Math.Log10(reference)), 0, 6) : 0;
    // The "00" format pads to at least two integer digits, so 4.2 with 2 decimals prints as 04.20.
    return (value * unitsPerMillisecond).ToString(decimals > 0 ? format + "." + new string('0', decimals) : format);
  }

  private static string FormatFraction(double fraction, string format)
  {
    return fraction.ToString(format + ".0%");
  }

  /// <summary>
  /// Divides the filtered standard deviation by the square root of the raw sample count, outliers
  /// included.
  /// </summary>
  private double StandardError => standardDeviation / Math.Sqrt(TotalCount);

  /// <summary>
  /// In milliseconds, matching how Mean and StandardDeviation convert.
  /// </summary>
  private double InterquartileRangeMilliseconds => InterquartileRange.TotalMilliseconds;

  private double MedianMilliseconds => Median.TotalMilliseconds;

  public int TotalCount => rawResults.Count;

  public int CountExcludingOutliers => processedResults.Count;

  public int OutlierCount => TotalCount - CountExcludingOutliers;

  /// <summary>
  /// Relative to the median, whereas CoefficientOfVariation is relative to the mean.
  /// </summary>
  public double RelativeStandardError => StandardError / MedianMilliseconds;

  public double CoefficientOfVariation => standardDeviation / mean;

  public TimeSpan Mean => TimeSpan.FromMilliseconds(mean);

  public TimeSpan Median => GetNthPercentile(50);

  public TimeSpan InterquartileRange => Quartile3 - Quartile1;

  public TimeSpan StandardDeviation => TimeSpan.FromMilliseconds(standardDeviation);

  public TimeSpan Quartile1 => GetNthPercentile(25);

  public TimeSpan Quartile3 => GetNthPercentile(75);

  public string MeanFormatted => $"{FormatAppropriatelyPreciseMilliseconds(mean, mean, mean, "00")} {unit}";

  public string MedianFormatted => $"{FormatAppropriatelyPreciseMilliseconds(MedianMilliseconds, MedianMilliseconds, MedianMilliseconds, "00")} {unit}";

  public string StandardDeviationFormatted => $"{FormatAppropriatelyPreciseMilliseconds(standardDeviation, standardDeviation, standardDeviation, "00")} {unit}";

  public string CoefficientOfVariationFormatted => $"{FormatFraction(CoefficientOfVariation, "00")} ({StandardDeviationFormatted} for {MeanFormatted})";

  /// <summary>
  /// The standard error here is scaled by unitsPerMillisecond without the precise formatting used
  /// elsewhere.
  /// </summary>
  public string RelativeStandardErrorFormatted => $"{FormatFraction(RelativeStandardError, "00")} ({StandardError * unitsPerMillisecond} {unit} for {MedianFormatted})";

  /// <summary>
  /// Uses Q3 as both references, so Q1 is printed with the same number of decimals as Q3.
  /// </summary>
  public string Quartile1Formatted => $"{FormatAppropriatelyPreciseMilliseconds(Quartile1.TotalMilliseconds, Quartile3.TotalMilliseconds, Quartile3.TotalMilliseconds, "00")} {unit}";

  public string Quartile3Formatted => $"{FormatAppropriatelyPreciseMilliseconds(Quartile3.TotalMilliseconds, Quartile3.TotalMilliseconds, Quartile3.TotalMilliseconds, "00")} {unit}";

  /// <summary>
  /// The max serves as the reference, so min and max share a decimal count.
  /// </summary>
  public string MinFormatted => $"{FormatAppropriatelyPreciseMilliseconds(processedResults[0], processedResults[^1], processedResults[^1], "00")} {unit}";

  public string MaxFormatted => $"{FormatAppropriatelyPreciseMilliseconds(processedResults[^1], processedResults[^1], processedResults[^1], "00")} {unit}";

  public string InterquartileRangeFormatted => $"{FormatAppropriatelyPreciseMilliseconds(InterquartileRangeMilliseconds, InterquartileRangeMilliseconds, InterquartileRangeMilliseconds, "00")} {unit}";

  /// <summary>
  /// IQR as a fraction of Q3, printed with one decimal, as 0.125 becomes 12.5%.
  /// </summary>
  public string InterquartileRangePercentageFormatted => $"{FormatFraction(InterquartileRange.TotalMilliseconds / Quartile3.TotalMilliseconds, "00")} ({InterquartileRangeFormatted} from {Quartile3Formatted})";

  public string ShortSummary => $"{MedianFormatted} ± {InterquartileRangeFormatted}";

  public string LongSummary
  {
    get
    {
      var sb = new System.Text.StringBuilder();
      sb.AppendLine($"{benchmarkName}");
      sb.AppendLine($"  n = {TotalCount}, mean ± StdDev = {MeanFormatted} ± {StandardDeviationFormatted}");
      sb.AppendLine($"   Q1 = {Quartile1Formatted}, Median = {MedianFormatted}, Q3 = {Quartile3Formatted}");
      sb.AppendLine($"   IQR = {InterquartileRangeFormatted} ({InterquartileRangePercentageFormatted})");
      sb.AppendLine($"   min = {MinFormatted}, max = {MaxFormatted}");
      sb.AppendLine($"   CV = {CoefficientOfVariationFormatted}, SE = {RelativeStandardErrorFormatted}");
      return sb.ToString();
    }
  }
}
