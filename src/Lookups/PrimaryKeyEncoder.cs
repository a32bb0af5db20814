using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvatra.Common.Lookups;
/// <summary>
/// Turns lookup item primary keys into bytes and back. Writers and readers leave the caller's
/// stream open.
/// </summary>
static class PrimaryKeyEncoder
{
	public static byte[] WriteToByteArray(IList<LookupItem> allItems)
	{
		using var stream = new MemoryStream();
		Write(stream, allItems);
		// ToArray copies only the written bytes, not the unused buffer capacity.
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
}
