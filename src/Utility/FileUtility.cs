namespace Elvatra.Common.Utility;

    public static class FileUtility
    {
      /// <summary>
      /// Sets allow fast membership checks per character.
      /// </summary>
      private static readonly HashSet<char> invalidFileNameChars;
      private static readonly HashSet<char> invalidPathChars;
    }
