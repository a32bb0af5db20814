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
	/// Round-trip format, so the time of day comes back unchanged.
	/// </summary>
	private const string Format = "o";

	#endregion Private Member Variables

	#region Properties

	/// <summary>
	/// Gets or sets the timeonly instance.
	/// </summary>
	public TimeOnly Value { get; private set; }

	#endregion Properties
}
