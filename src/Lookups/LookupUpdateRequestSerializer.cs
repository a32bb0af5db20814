/*
 * Packs lookup update requests into a fixed-layout byte array and unpacks them. The layout is a
 * 16-byte header, made of the leading constant and the combined type hash, followed by one 28-byte
 * record per request in list order.
 */
using Elvatra.Common.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Elvatra.Common.Lookups;
static class LookupUpdateRequestSerializer
{
	const long MagicBytes = 3272228720579502210;
	const int BytesForHeader = 16;
	const int BytesPerRecord = 28;

	public static byte[] Serialize(long combinedTypeHash, List<LookupUpdateRequest> requests)
	{
		Param.RequireNotNull(requests, nameof(requests));

		// The size is exact, so three requests take 16 + 3 × 28 = 100 bytes. Each record counts 4
		// bytes for the id, 8 for the row version and 16 for the table version.
		var size = BytesForHeader + requests.Count * BytesPerRecord;
		var data = new byte[size];

		// The stream writes straight into data and cannot grow past the precomputed size.
		using var stream = new MemoryStream(data, writable: true);
		var writer = new ExtendedBinaryWriter(stream);

		writer.Write(MagicBytes);
		writer.Write(combinedTypeHash);

		foreach (var request in requests)
		{
			writer.Write(request.LookupId);
			writer.Write(request.MinimumRowVersion);
			writer.Write(request.TableVersion);
		}

		return data;
	}

	public static LookupUpdateRequest[] Deserialize(out long combinedTypeHash, byte[] data)
	{
		Param.RequireNotNull(data, nameof(data));

		// The records must fill the rest of the array exactly. A 100-byte array leaves 84 bytes,
		// which is three records, while a 101-byte array leaves a remainder and throws.
		var totalBytesForRecords = data.Length - BytesForHeader;
		if (totalBytesForRecords % BytesPerRecord != 0)
		{
			throw new ArgumentException("Invalid length", nameof(data));
		}

		var requests = new LookupUpdateRequest[totalBytesForRecords / BytesPerRecord];
		using var stream = new MemoryStream(data);
		using var reader = new ExtendedBinaryReader(stream);

		var header = reader.ReadInt64();
		if (header != MagicBytes)
		{
			throw new LookupMagicBytesMismatchException();
		}

		combinedTypeHash = reader.ReadInt64();

		for (int i = 0; i < requests.Length; i++)
		{
			var lookupId = reader.ReadInt32();
			var minimumRowVersion = reader.ReadInt64();
			var tableVersion = reader.ReadGuid();

			requests[i] = new LookupUpdateRequest(lookupId, minimumRowVersion, tableVersion);
		}

		Ensure.IsEndOfStream(stream);

		return requests;
	}
}
