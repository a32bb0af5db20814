using System.Collections;

namespace Elvatra.Common.Utility;

/// <summary>
///   Provides an <see cref="IEnumerable{T}"/> whose enumeration is forwarded to a given function.
///   The function is called each time enumeration starts, so the enumerated items may depend on
///   state at the time of enumeration rather than at the time this object was created.
/// </summary>
/// <typeparam name="T">Type of iteration item.</typeparam>
public class EnumerableProxy<T> : IEnumerable<T>
{
   private readonly Func<IEnumerator<T>> getEnumerator;

   /// <summary>
   ///   Initializes a new instance of the <see cref="EnumerableProxy{T}"/> type.
   /// </summary>
   /// <param name="getEnumerator">
   ///   Function that <see cref="IEnumerable{T}.GetEnumerator"/> forwards to.
   ///   If the function returns null, <see cref="EmptyEnumerator{T}.Instance"/> is returned.
   /// </param>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="getEnumerator"/> is null.
   /// </exception>
   public EnumerableProxy(Func<IEnumerator<T>> getEnumerator)
   {
      Param.RequireNotNull(getEnumerator, nameof(getEnumerator));

      this.getEnumerator = getEnumerator;
   }

   /// <summary>
   ///   Forwards <see cref="IEnumerable{T}.GetEnumerator"/> to given <see cref="getEnumerator"/> method.
   ///   Returns <see cref="EmptyEnumerator{T}.Instance"/> if <see cref="getEnumerator"/> returns null.
   /// </summary>
   /// <returns>
   ///   Enumerator that given <see cref="getEnumerator"/> method returned.
   /// </returns>
   public IEnumerator<T> GetEnumerator() => getEnumerator() ?? EmptyEnumerator<T>.Instance;

   /// <summary>
   ///   Forwards <see cref="IEnumerable.GetEnumerator"/> to given <see cref="getEnumerator"/> method.
   ///   Returns <see cref="EmptyEnumerator{T}.Instance"/> if <see cref="getEnumerator"/> returns null.
   /// </summary>
   /// <returns>
   ///   Enumerator that given <see cref="getEnumerator"/> method returned.
   /// </returns>
   IEnumerator IEnumerable.GetEnumerator() => getEnumerator() ?? EmptyEnumerator<T>.Instance;
}
