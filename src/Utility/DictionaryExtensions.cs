namespace Elvatra.Common.Utility;

/// <summary>
///   Provides methods frequently used when hanling <see cref="IDictionary{TKey, TValue}"/>.
/// </summary>
public static class DictionaryExtensions
{
   #region GetValueOrDefault

   #region Read-Only Dictionary

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <returns>Value by key, otherwise default.</returns>
   public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
   {
      Param.RequireNotNull(dictionary, nameof(dictionary));

      // Falls back to default(TValue): null for reference types, zero for numbers.
      return dictionary.GetValueOrDefault(key, default);
   }

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <returns>Value by key, otherwise default.</returns>
   public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
      dictionary.StaticCast<IReadOnlyDictionary<TKey, TValue>>().GetValueOrDefault(key);

   #endregion

   #region Generic Dictionary

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="defaultValue">Value to return if key was not found.</param>
   /// <returns>Value by key, otherwise <paramref name="defaultValue"/>.</returns>
   public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue? defaultValue)
   {
      Param.RequireNotNull(dictionary, nameof(dictionary));

      // TryGetValue is used so that a stored null or default value is returned as found instead of
      // being replaced by defaultValue.
      return dictionary.TryGetValue(key, out var target) ? target : defaultValue;
   }

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="defaultValue">Value to return if key was not found.</param>
   /// <returns>Value by key, otherwise <paramref name="defaultValue"/>.</returns>
   public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue? defaultValue) =>
      dictionary.StaticCast<IReadOnlyDictionary<TKey, TValue>>().GetValueOrDefault(key, defaultValue);

   #endregion

   #endregion

   #region GetOrCreate

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   ///   If the value does not exist, it does NOT get added to the dictionary.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="valueFactory">Factory method to create a value for the given <paramref name="key"/>.</param>
   /// <returns>Value by key, otherwise value created by <paramref name="valueFactory"/>.</returns>
   public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
   {
      // The dictionary is never changed here. The factory runs on every miss, so a repeated key
      // creates a new value each time.
      Param.RequireNotNull(dictionary, nameof(dictionary));
      Param.RequireNotNull(valueFactory, nameof(valueFactory));

      if (dictionary.TryGetValue(key, out var target))
      {
         return target;
      }

      return valueFactory(key);
   }

   #endregion

   #region SelectValueOrDefault

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <typeparam name="TResult">Type of return value.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="selector">Selector function to extract result from dictionary value.</param>
   /// <returns>
   ///   Result of <paramref name="selector"/> for the value of the given key.
   ///   If value for the key does not exist, default for return type.
   /// </returns>
   public static TResult? SelectValueOrDefault<TKey, TValue, TResult>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue, TResult> selector)
   {
      Param.RequireNotNull(dictionary, nameof(dictionary));
      Param.RequireNotNull(selector, nameof(selector));
      // The selector runs only when the key is found. A missing key returns default(TResult)
      // without calling it.
      if (dictionary.TryGetValue(key, out var value)) return selector(value);

      return default;
   }

   #endregion

   #region GetOrAdd

   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="valueFactory">
   ///   Factory method to create new value for the given <paramref name="key"/>, if it didn't already exist.
   /// </param>
   /// <returns>Value by key, otherwise the created value that was added.</returns>
   public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
   {
      // This is not atomic: lookup and Add are separate calls. If the factory adds the same key,
      // Add throws ArgumentException.
      Param.RequireNotNull(dictionary, nameof(dictionary));
      Param.RequireNotNull(valueFactory, nameof(valueFactory));
      if (dictionary.TryGetValue(key, out var target))
      {
         return target;
      }

      target = valueFactory(key);
      dictionary.Add(key, target);
      return target;
   }


   /// <summary>
   ///   Provides a deterministic null-free if-else-substitute to retrieve an item by key.
   /// </summary>
   /// <typeparam name="TKey">Type of key to match.</typeparam>
   /// <typeparam name="TValue">Type of value to find.</typeparam>
   /// <param name="dictionary">Dictionary to search in.</param>
   /// <param name="key">Key to seek.</param>
   /// <param name="value">Value to add for the given <paramref name="key"/>, if it didn't already exist.</param>
   /// <returns>Value by key, otherwise <paramref name="value"/>.</returns>
   public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
   {
      // An existing entry wins. The given value is only stored, and returned, when the key is
      // absent.
      Param.RequireNotNull(dictionary, nameof(dictionary));

      if (dictionary.TryGetValue(key, out var target))
      {
         return target;
      }

      dictionary.Add(key, value);
      return value;
   }

   #endregion
}
