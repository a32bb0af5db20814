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
   /// Single shared instance, exposed through Instance.
   /// </summary>
   private static readonly DateOnlyAndTimeOnlySerializationSurrogateProvider instance = new DateOnlyAndTimeOnlySerializationSurrogateProvider();

   public static DateOnlyAndTimeOnlySerializationSurrogateProvider Instance => instance;
}
