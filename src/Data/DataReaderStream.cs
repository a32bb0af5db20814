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

	public override bool CanRead { get; }

	public override bool CanSeek { get; }

	public override bool CanWrite { get; }

	public override long Length { get; }

	public override long Position { get; set; }
}
