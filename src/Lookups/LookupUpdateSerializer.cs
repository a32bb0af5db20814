using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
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

	public static byte[] NoUpdatesResponse => emptyByteArray;

	/// <summary>
	/// One serializer per registered lookup type; the combined hash covers the format version and
	/// every lookup's id and type hash.
	/// </summary>
	public LookupUpdateSerializer(LookupIdToTypeMappingBase lookupIdToTypeMapping, LookupItemSerializerFactory serializerFactory)
	{
		serializers = lookupIdToTypeMapping.ToDictionary<ILookupItemSerializer>(serializerFactory);
		serializationVersion = serializerFactory.SerializationVersion;

		long hash = serializationVersion;
		foreach (var pair in serializers.OrderBy(p => p.Key))
			hash = unchecked((hash * 31 + pair.Key) * 31 + pair.Value.TypeHash);
		combinedTypeHash = hash;
	}

	/// <summary>
	/// Writes the header: magic bytes, format version and the number of lookups that follow. The
	/// stream stays open.
	/// </summary>
	public ExtendedBinaryWriter GetWriter(Stream stream, int lookupCount)
	{
		var writer = new ExtendedBinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
		writer.Write(MagicBytes);
		writer.Write(serializationVersion);
		writer.Write(lookupCount);
		return writer;
	}

	/// <summary>
	/// One lookup: its id, table version, the primary keys of the whole table when the items are
	/// only the changed ones (null when they are the whole table), then the items.
	/// </summary>
	public void Serialize(ExtendedBinaryWriter writer, int lookupId, Guid tableVersion, IList<LookupItem>? allItems, IList<LookupItem> items)
	{
		writer.Write(lookupId);
		writer.Write(tableVersion);
		writer.Write(allItems != null);
		if (allItems != null)
			PrimaryKeyEncoder.Write(writer, allItems);
		serializers[lookupId].Serialize(writer, items);
	}

	public void Serialize(ExtendedBinaryWriter writer, int lookupId, IList<LookupItem> items)
	{
		serializers[lookupId].Serialize(writer, items);
	}

	/// <summary>
	/// Reads every lookup before returning any, so a bad lookup late in the stream leaves the
	/// model untouched. The stream stays open.
	/// </summary>
	public IEnumerable<LookupItemUpdates> Deserialize(Stream stream)
	{
		using var reader = new ExtendedBinaryReader(stream, Encoding.UTF8, leaveOpen: true);
		if (reader.ReadInt64() != MagicBytes)
			throw new LookupMagicBytesMismatchException();

		int version = reader.ReadInt32();
		if (version != serializationVersion)
			throw new LookupUpdateException($"Lookup data has serialization version {version}, expected {serializationVersion}.");

		var updates = new List<LookupItemUpdates>();
		int lookupCount = reader.ReadInt32();
		for (int i = 0; i < lookupCount; i++)
		{
			int lookupId = reader.ReadInt32();
			Guid tableVersion = reader.ReadGuid();
			ISet<int>? primaryKeys = reader.ReadBoolean() ? new DenseIntSet(PrimaryKeyEncoder.Read(reader)) : null;
			if (!serializers.TryGetValue(lookupId, out var serializer))
				throw new LookupHashMismatchException(null);
			updates.Add(new LookupItemUpdates(lookupId, tableVersion, primaryKeys!, serializer.Deserialize(reader)));
		}

		return updates;
	}

	public long GetTypeHash(int lookupId) => serializers[lookupId].TypeHash;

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
