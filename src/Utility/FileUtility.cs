/*
 * Checks single characters against the platform's invalid file-name and path characters, copied
 * once into static hash sets so that each check is a set lookup.
 */
namespace Elvatra.Common.Utility;

    public static class FileUtility
    {
      private static readonly HashSet<char> invalidFileNameChars = new HashSet<char>(Path.GetInvalidFileNameChars());
      private static readonly HashSet<char> invalidPathChars = new HashSet<char>(Path.GetInvalidPathChars());

      public static bool IsValidFileNameChar(char c)
      {
        return !invalidFileNameChars.Contains(c);
      }

      public static bool IsValidPathChar(char c)
      {
        return !invalidPathChars.Contains(c);
      }
    }
