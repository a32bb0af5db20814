using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elvatra.Common.Lookups;

/// <summary>
/// Responses carry their own magic value, which is different from the one used for requests.
/// </summary>
sealed class LookupUpdateSerializer
{
	const long MagicBytes = 4642291454419282180;

	readonly Dictionary<int, ILookupItemSerializer> serializers;
	readonly int serializationVersion;

	readonly long combinedTypeHash;

	public long CombinedTypeHash => combinedTypeHash;

#pragma warning disable CA1861
	/// <summary>
	/// A single shared empty array, so nothing is allocated when there are no updates.
	/// </summary>
	static readonly byte[] emptyByteArray = [];
#pragma warning restore CA1861

	public static byte[] NoUpdatesResponse { get; }

	string SerializationVersionAsString => serializationVersion.ToString(CultureInfo.InvariantCulture);

	public string SchemaDebuggingInformation
	{
		get
		{
			var builder = new StringBuilder();
			builder.AppendLine("Serialization format version: " + SerializationVersionAsString);
			builder.AppendFormat(CultureInfo.InvariantCulture, "Combined hash: 0x{0:X}", CombinedTypeHash);
			builder.AppendLine();

			// Sorting by id keeps the debugging text stable no matter the dictionary order.
			foreach (var pair in serializers.OrderBy(p => p.Key))
			{
				builder.AppendLine();
				builder.AppendLine("Id: " + pair.Key.ToString());
				builder.AppendLine(pair.Value.SchemaDebuggingInformation);
			}

			return builder.ToString();
		}
	}

	public string SchemaDebuggingSummary { get; }
}
