using Elvatra.Common.Utility;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Elvatra.Common.Data;
/// <summary>
/// Adapts a binary field from a <see cref="IDataReader"/> into a readable stream.
/// </summary>
public class DataReaderStream : Stream
{
	/// <summary>
	/// Reads one column of the current row. Position counts bytes read within that field.
	/// </summary>
	readonly IDataReader reader;
	readonly int columnIndex;
	int position;

	public DataReaderStream(IDataReader reader, int columnIndex)
	{
		Param.RequireNotNull(reader, nameof(reader));

		this.reader = reader;
		this.columnIndex = columnIndex;
	}

	public override bool CanRead => true;

	public override bool CanSeek => false;

	public override bool CanWrite => false;

	/// <summary>
	/// The length of the field, which the reader reports for a null buffer.
	/// </summary>
	public override long Length => reader.GetBytes(columnIndex, 0, null, 0, 0);

	public override long Position
	{
		get => position;
		set => throw new NotSupportedException();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int bytesRead = (int)reader.GetBytes(columnIndex, position, buffer, offset, count);
		position += bytesRead;
		return bytesRead;
	}

	public override void Flush()
	{
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

	public override void SetLength(long value) => throw new NotSupportedException();

	public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
