using Elvatra.Common.Utility;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

namespace Elvatra.Common.Constants;

/// <summary>
/// Base class for an element in a defined set of constant values that maps to database values;
/// in particular, single integer IDs.  A constant element knows the ID, not the string name,
/// it can store a description and arbitrary key-value information if needed.
/// </summary>
[DataContract(Namespace = "")]
public class DatabaseConstant
{
	/// <summary>
	/// Backing field for Empty, which all callers share.
	/// </summary>
	static readonly DatabaseConstant empty = new DatabaseConstant(string.Empty);

	/// <summary>
	/// Value is read-only to callers. The DataMember property exists only so serialization can set
	/// it.
	/// </summary>
	string value;

	public DatabaseConstant(string value)
	{
		this.value = value;
	}

	/// <summary>
	/// Hidden from editors because it serves only serialization, under the name "Value".
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[DataMember(Name="Value")]
	public string ValueForSerialization
	{
		get => value;
		set => this.value = value;
	}

	public string Value => value;

	/// <summary>
	/// Gets an instance with an empty value.
	/// </summary>
	public static DatabaseConstant Empty => empty;
}
