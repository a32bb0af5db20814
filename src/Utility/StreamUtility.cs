using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Utility;

/// <summary>
/// Utility methods around <see cref="Stream"/> instances.
/// </summary>
public static partial class StreamUtility
{
	#region Constants

	/// <summary>
	/// 80 KiB, used for unseekable streams.
	/// </summary>
	private const int DefaultReadAllBytesBufferSize = 80 * 1024;

	#endregion Constants

	#region Public Member Functions

	/// <summary>
	/// Reads the remainder of stream to the end.  Assumes <see cref="Stream.CanRead"/> is <c>true</c>.
	/// </summary>
	/// <param name="stream">A stream to read from.</param>
	/// <param name="bufferSize">The size of the buffer. Available only if the length of the stream is unknown.</param>
	/// <returns>A byte array with the remainder of the stream.</returns>
	public static byte[] ReadAllBytes(this Stream stream, int bufferSize)
	{
		Param.RequireNotNull(stream, nameof(stream));

		if (stream.CanSeek)
		{
			// Take advantage of the fact that if we have a bounded stream we already know the length and can just read ahead.
			byte[] array = GetBufferForRemainingStream(stream);
			// ReadExactly throws EndOfStreamException if the stream ends before the buffer is
			// full.
			stream.ReadExactly(array, 0, array.Length);
			return array;
		}

		//  Unseekable streams (like a response) need to get copied to a memory stream first.
		using (MemoryStream destination = new())
		{
			// Copies from the current position to the end, not from the start.
			stream.CopyTo(destination, bufferSize);
			return destination.ToArray();
		}
	}

	/// <summary>
	/// Reads the remainder of stream to the end.  Assumes <see cref="Stream.CanRead"/> is <c>true</c>.
	/// </summary>
	/// <param name="stream">A stream to read from.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <param name="bufferSize">The size of the buffer. Available only if the length of the stream is unknown.</param>
	/// <returns>A task representing the operation with a byte array with the remainder of the stream.</returns>
	public static async Task<byte[]> ReadAllBytesAsync(this Stream stream, CancellationToken cancellationToken, int bufferSize)
	{
		Param.RequireNotNull(stream, nameof(stream));

		if (stream.CanSeek)
		{
			// Take advantage of the fact that if we have a bounded stream we already know the length and can just read ahead.
			byte[] array = GetBufferForRemainingStream(stream);
			// Same rule as the sync path: a short stream ends in EndOfStreamException.
			await stream.ReadExactlyAsync(array, 0, array.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return array;
		}

		//  Unseekable streams (like a response) need to get copied to a memory stream first.
		using (MemoryStream destination = new())
		{
			await stream.CopyToAsync(destination, bufferSize, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return destination.ToArray();
		}
	}

	/// <summary>
	/// Checks if a given file (or stream?) can be opened for reading and still have the specified amount of sharing. 
	/// </summary>
	/// <remarks>
	/// Note if the file is written to afterward All Bets Are Off!  This only was readable at the time of check.
	/// </remarks>
	/// <param name="file">The file to check.</param>
	/// <param name="fileShare">The <see cref="FileShare"/> level to request.</param>
	/// <returns><c>true</c> if the file can be reopened with the given share value, <c>false</c> otherwise.</returns>
	public static bool CanRead(this FileInfo file, FileShare fileShare)
	{
		Param.RequireNotNull(file, "file");

		try
		{
			// Opened and closed at once; the result describes only the moment of the check.
			using (file.Open(FileMode.Open, FileAccess.Read, fileShare))
			{
				return true;
			}
		}
		catch (IOException)
		{
			return false;
		}
	}

	#endregion Public Member Functions

	#region Private Member Functions

	/// <summary>
	/// A buffer for the bytes from the stream's position to its end.
	/// </summary>
	private static byte[] GetBufferForRemainingStream(Stream stream)
	{
		long remaining = Math.Max(0, stream.Length - stream.Position);
		if (remaining > int.MaxValue)
			throw new IOException("The stream is too long to be read into one array.");
		return new byte[remaining];
	}

	/// <summary>
	/// The bytes written to the stream, without a copy.
	/// </summary>
	internal static ArraySegment<byte> GetArraySegment(MemoryStream stream)
	{
		if (stream.TryGetBuffer(out ArraySegment<byte> buffer))
			return new ArraySegment<byte>(buffer.Array, buffer.Offset, (int)stream.Length);
		return new ArraySegment<byte>(stream.ToArray());
	}

	#endregion Private Member Functions
}
