/*
 * Writes a lookup table's primary keys as a count followed by one int per item, and reads them
 * back into an array. It works over a byte array, a stream, or an existing writer and reader.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvatra.Common.Lookups;
static class PrimaryKeyEncoder
{
	public static byte[] WriteToByteArray(IList<LookupItem> allItems)
	{
		using var stream = new MemoryStream();
		Write(stream, allItems);
		// ToArray runs after Write has disposed its writer, so everything written is in the stream
		// by then.
		return stream.ToArray();
	}

	public static void Write(Stream stream, IList<LookupItem> allItems)
	{
		using var writer = new ExtendedBinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
		Write(writer, allItems);
	}

	public static int[] Read(byte[] encodedData)
	{
		using var stream = new MemoryStream(encodedData);
		return Read(stream);
	}

	public static int[] Read(Stream stream)
	{
		using var reader = new ExtendedBinaryReader(stream, Encoding.UTF8, leaveOpen: true);
		return Read(reader);
	}

	/// <summary>
	/// The count, then each item's primary key.
	/// </summary>
	public static void Write(ExtendedBinaryWriter writer, IList<LookupItem> allItems)
	{
		writer.Write(allItems.Count);
		// An item without a primary key is written as 0.
		foreach (var item in allItems)
			writer.Write(item.PrimaryKey.GetValueOrDefault());
	}

	public static int[] Read(ExtendedBinaryReader reader)
	{
		var keys = new int[reader.ReadInt32()];
		for (int i = 0; i < keys.Length; i++)
			keys[i] = reader.ReadInt32();
		return keys;
	}
}
