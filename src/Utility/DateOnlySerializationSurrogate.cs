/*
 * Wraps a DateOnly so it is written as element text in the "o" format under the invariant culture,
 * and read back with an exact parse of that same format.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Elvatra.Common.Utility;

/// <summary>
///   Implements <see cref="IXmlSerializable"/> serialization for <see cref="DateOnly"/>
///   to be used as a surrogate with <see cref="System.Runtime.Serialization.DataContractSerializer"/>.
/// </summary>
internal class DateOnlySerializationSurrogate : IXmlSerializable
{
   private const string Format = "o";
   private DateOnly dateOnly;

   public DateOnly Value { get; private set; }

   /// <summary>
   /// The parameterless constructor lets the serializer create an instance before calling ReadXml.
   /// </summary>
   public DateOnlySerializationSurrogate()
   {
   }

   public DateOnlySerializationSurrogate(DateOnly value)
   {
      this.Value = value;
   }

   public XmlSchema GetSchema() => null;

   public void ReadXml(System.Xml.XmlReader reader)
   {
      // ParseExact throws FormatException if the text is not in that exact format.
      this.Value = DateOnly.ParseExact(reader.ReadElementContentAsString(), Format, System.Globalization.CultureInfo.InvariantCulture);
   }

   public void WriteXml(System.Xml.XmlWriter writer)
   {
      writer.WriteString(this.Value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
   }
}
