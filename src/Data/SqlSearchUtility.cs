/*
 * Exposes the backslash as a shared escape character constant.
 */
using Elvatra.Common.Utility;

namespace Elvatra.Common.Data;


public static class SqlSearchUtility
{
  public const char Escape = '\\';
}
