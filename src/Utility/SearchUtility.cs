using System.Text.RegularExpressions;

namespace Elvatra.Common.Utility;

public static class SearchUtility
{
    /// <summary>
    /// Matches runs of asterisks in search text.
    /// </summary>
    private static readonly Regex multipleAsterixRegex;
}
