/*
 * Wraps a TimeOnly so XML serialization writes it as element text in the invariant-culture "o"
 * round-trip format, and reads it back by an exact parse of that same format.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Elvatra.Common.Utility;

/// <summary>
/// Adds serialization support for <see cref="TimeOnly"/>
/// </summary>
internal partial class TimeOnlySerializationSurrogate : IXmlSerializable
{
	#region Private Member Variables

	/// <summary>
	/// Shared by ReadXml and WriteXml, so changing it stops earlier output from parsing.
	/// </summary>
	private const string Format = "o";

	#endregion Private Member Variables

	#region Properties

	/// <summary>
	/// Gets or sets the timeonly instance.
	/// </summary>
	public TimeOnly Value { get; private set; }

	#endregion Properties

	#region Constructors

	/// <summary>
	/// Lets the serializer create an empty instance before ReadXml fills Value.
	/// </summary>
	public TimeOnlySerializationSurrogate()
	{
	}

	public TimeOnlySerializationSurrogate(TimeOnly value)
	{
		this.Value = value;
	}

	#endregion Constructors

	#region IXmlSerializable

	public XmlSchema GetSchema() => null;

	public void ReadXml(System.Xml.XmlReader reader)
	{
		// Consumes the whole element; text not in the "o" format throws FormatException.
		this.Value = TimeOnly.ParseExact(reader.ReadElementContentAsString(), Format, System.Globalization.CultureInfo.InvariantCulture);
	}

	public void WriteXml(System.Xml.XmlWriter writer)
	{
		writer.WriteString(this.Value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
	}

	#endregion IXmlSerializable
}
