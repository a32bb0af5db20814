/*
 * Awaits values whose declared type is Task or Task<T> and returns their results as object,
 * passing any other value through.
 */
namespace Elvatra.Common.WebServices;

using Elvatra.Common.Utility;
using System;
using System.Threading.Tasks;

public static partial class TaskUnwrapper
{

  public async static Task<object?> UnwrapTaskObject(Type type, object value)
  {
    Param.RequireNotNull(type, nameof(type));

    // Task and Task<T> are told apart by the declared type alone.
    var isVoidTask = IsVoidTask(type);
    var isTypedTask = !isVoidTask && IsTypedTask(type);
    var isTask = isVoidTask || isTypedTask;
    if (isTask)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value), "value should be a Task but is null");
      }

      // A faulted or cancelled task rethrows here; ConfigureAwait(false) resumes without the
      // captured context.
      await ((Task)value).ConfigureAwait(false);

      // A plain Task yields null. Otherwise Result is read by reflection on the runtime type after
      // completion, so the read does not block.
      return isVoidTask ? null : UnwrapTask(value);
    }

    // Non-task types return value unchanged, null included.
    return value;
  }

  /// <summary>
  /// The result type of a Task&lt;T&gt;; any other type is returned unchanged.
  /// </summary>
  public static Type UnwrapType(Type type)
  {
    Param.RequireNotNull(type, nameof(type));

    return IsTypedTask(type) ? type.GetGenericArguments()[0] : type;
  }

  public static bool IsVoidTask(Type type) => type == typeof(Task);

  public static bool IsTypedTask(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>);

  private static object? UnwrapTask(object task) => task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
}
