/*
 * Maps DateOnly and TimeOnly to surrogate wrapper types for DataContractSerializer.
 * GetSurrogateType swaps the declared type, GetObjectToSerialize wraps values before writing and
 * GetDeserializedObject unwraps them after reading; other types and values pass through unchanged.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Elvatra.Common.Utility;

/// <summary>
///   Intended to be used by <see cref="DataContractSerializer"/> when serializing
///   <see cref="System.DateOnly"/> and <see cref="System.TimeOnly"/> values.
/// </summary>
internal class DateOnlyAndTimeOnlySerializationSurrogateProvider : ISerializationSurrogateProvider
{
   /// <summary>
   /// One shared instance; the provider keeps no state of its own.
   /// </summary>
   private static readonly DateOnlyAndTimeOnlySerializationSurrogateProvider instance = new DateOnlyAndTimeOnlySerializationSurrogateProvider();

   public static DateOnlyAndTimeOnlySerializationSurrogateProvider Instance => instance;

   public Type GetSurrogateType(Type type)
   {
      if (type == typeof(DateOnly))
         return typeof(DateOnlySerializationSurrogate);
      if (type == typeof(TimeOnly))
         return typeof(TimeOnlySerializationSurrogate);
      return type;
   }

   public object GetObjectToSerialize(object obj, Type targetType)
   {
      return obj switch
      {
         DateOnly dateOnly => new DateOnlySerializationSurrogate(dateOnly),
         TimeOnly timeOnly => new TimeOnlySerializationSurrogate(timeOnly),
         _ => obj,
      };
   }

   public object GetDeserializedObject(object obj, Type targetType)
   {
      // Surrogates produced by reading come back as their Value, so callers see DateOnly or
      // TimeOnly again.
      return obj switch
      {
         DateOnlySerializationSurrogate dateOnly => dateOnly.Value,
         TimeOnlySerializationSurrogate timeOnly => timeOnly.Value,
         _ => obj,
      };
   }
}
