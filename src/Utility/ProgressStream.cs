using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Elvatra.Common.Utility;

/// <summary>
/// A <see cref="Stream"/> that allows for monitoring of operation progress.
/// </summary>
/// <remarks>
/// <para>
/// This stream can be used to report progress information by monitoring values read from and / or written to a stream.
/// The <see cref="TotalBytesRead"/> and <see cref="TotalBytesWritten"/> properties return values which may be queried
/// by registering a handler for the <see cref="TotalBytesReadChanged"/> and/or <see cref="TotalBytesWrittenChanged"/> events.
/// </para>
/// <para>
/// The recommended way of using the class is to wrap an existing stream and then pass the <see cref="ProgressStream"/>
/// instance to the method involved in the actual stream operation. This class can be used for both reading and writing,
/// however one instance of the class instance is only meant to monitor either reading or writing, not both.
/// </para>
/// </remarks>
/// <exception cref="ArgumentException">Thrown if the passed stream is already an instance of <see cref="ProgressStream"/>.</exception>
public partial class ProgressStream : Stream
{
	#region Member Variables

	/// <summary>
	/// When true, disposing this wrapper also disposes the wrapped stream.
	/// </summary>
	private readonly bool ownsStream;
	/// <summary>
	/// Every override goes through ThrowIfDisposed before touching this field.
	/// </summary>
	private Stream wrappedStream;
	/// <summary>
	/// Only the read and write paths advance these counters; seeking leaves them alone.
	/// </summary>
	private long totalBytesRead;
	private long totalBytesWritten;

	#endregion Member Variables

	#region Events / Delegates

	/// <summary>
	/// Notifies interested parties when the <see cref="TotalBytesRead"/> value has changed.
	/// </summary>
	/// <remarks>
	/// When an event handler is invoked, the sender is this instance.  To get the new value of <see cref="TotalBytesRead"/> you
	/// cast the passed 'sender' object to <see cref="ProgressStream"/>.
	/// </remarks>
	public event EventHandler TotalBytesReadChanged;

	/// <summary>
	/// Notifies interested parties when the <see cref="TotalBytesWritten"/> value has changed.
	/// </summary>
	/// <remarks>
	/// When an event handler is invoked, the sender is this instance.  To get the new value of <see cref="TotalBytesWritten"/> you
	/// cast the passed 'sender' object to <see cref="ProgressStream"/>.
	/// </remarks>
	public event EventHandler TotalBytesWrittenChanged;

	#endregion Events / Delegates

	#region Constructors

	public ProgressStream(Stream streamToWrap, bool ownsStream)
	{
		Param.RequireNotNull(streamToWrap, nameof(streamToWrap));
		if (streamToWrap is ProgressStream)
		{
			throw new ArgumentException("The stream is already a ProgressStream.", nameof(streamToWrap));
		}

		this.wrappedStream = streamToWrap;
		this.ownsStream = ownsStream;
	}

	#endregion Constructors

	#region Public Properties

	/// <summary>
	/// The total number of bytes read from the wrapped stream.
	/// </summary>
	public long TotalBytesRead
	{
		get
		{
			return this.totalBytesRead;
		}
	}

	/// <summary>
	/// The total number of bytes written to the wrapped stream.
	/// </summary>
	public long TotalBytesWritten
	{
		get
		{
			return this.totalBytesWritten;
		}
	}
	#endregion Public Properties

	#region Stream Overrides

	/// <summary>
	/// See <see cref="Stream.CanRead"/>.
	/// </summary>
	public override bool CanRead
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.CanRead;
		}
	}

	/// <summary>
	/// See <see cref="Stream.CanSeek"/>.
	/// </summary>
	public override bool CanSeek
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.CanSeek;
		}
	}

	/// <summary>
	/// See <see cref="Stream.CanWrite"/>.
	/// </summary>
	public override bool CanWrite
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.CanWrite;
		}
	}

	/// <summary>
	/// See <see cref="Stream.CanTimeout"/>.
	/// </summary>
	public override bool CanTimeout
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.CanTimeout;
		}
	}

	/// <summary>
	/// See <see cref="Stream.ReadTimeout"/>.
	/// </summary>
	public override int ReadTimeout
    {
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.ReadTimeout;
		}
		set
		{
			this.ThrowIfDisposed();
			this.wrappedStream.ReadTimeout = value;
		}
    }

	/// <summary>
	/// See <see cref="Stream.WriteTimeout"/>.
	/// </summary>
	public override int WriteTimeout
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.WriteTimeout;
		}
		set
		{
			this.ThrowIfDisposed();
			this.wrappedStream.WriteTimeout = value;
		}
	}

	/// <summary>
	/// See <see cref="Stream.Length"/>.
	/// </summary>
	public override long Length
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.Length;
		}
	}

	/// <summary>
	/// See <see cref="Stream.Position"/>.
	/// </summary>
	public override long Position
	{
		get
		{
			this.ThrowIfDisposed();
			return this.wrappedStream.Position;
		}
		set
		{
			this.ThrowIfDisposed();

			// Read through the Position property, so a disposed check happens again before the
			// wrapped stream is asked.
			long positionChange = value - this.Position;
			// Both branches only move the wrapped stream; counters never change on a seek, so
			// seeking back and rereading counts the same bytes twice.
			if (positionChange >= 0)
			{
				// Moving forward ignores the change since we'll count going forward again when we get there.
				// Note: Even if we're writing, it is sensible to ignore moving forward as that will show up in reads.
				this.wrappedStream.Position = value;
			}
			else
			{
				// Backing everything out again undid the work, for now we just "ignore" the progress - we could potentially consider that moving backwards is a restart.
				this.wrappedStream.Position = value;
			}
		}
	}

	/// <summary>
	/// See <see cref="Stream.ReadAsync(byte[], int, int, CancellationToken)"/>.
	/// </summary>
	public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		this.ThrowIfDisposed();
		// Zero means end of stream; OnBytesRead still runs with it.
		int bytesRead = await this.wrappedStream.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
		this.OnBytesRead(bytesRead);
		return bytesRead;
	}

	/// <summary>
	/// See <see cref="Stream.ReadAsync(Memory{byte}, CancellationToken)"/>.
	/// </summary>
	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
	{
		this.ThrowIfDisposed();
		int bytesRead = await this.wrappedStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
		this.OnBytesRead(bytesRead);
		return bytesRead;
	}
	/// <summary>
	/// See <see cref="Stream.WriteAsync(byte[], int, int, CancellationToken)"/>.
	/// </summary>
	public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		this.ThrowIfDisposed();

		await this.wrappedStream.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
		// Counted only after the awaited write completes; a faulted or cancelled write adds
		// nothing.
		this.OnBytesWritten(count);
	}

	/// <summary>
	/// See <see cref="Stream.WriteAsync(ReadOnlyMemory{byte}, CancellationToken)"/>.
	/// </summary>
	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
	{
		this.ThrowIfDisposed();

		await this.wrappedStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
		// Counts the whole buffer length, since a completed write has consumed all of it.
		this.OnBytesWritten(buffer.Length);
	}

	public override void Flush()
	{
		this.ThrowIfDisposed();
		this.wrappedStream.Flush();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		this.ThrowIfDisposed();
		int bytesRead = this.wrappedStream.Read(buffer, offset, count);
		this.OnBytesRead(bytesRead);
		return bytesRead;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		this.ThrowIfDisposed();
		this.wrappedStream.Write(buffer, offset, count);
		this.OnBytesWritten(count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		this.ThrowIfDisposed();
		return this.wrappedStream.Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		this.ThrowIfDisposed();
		this.wrappedStream.SetLength(value);
	}

	/// <summary>
	/// Lets go of the wrapped stream, and disposes it only when owned. The totals stay readable.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		Stream stream = this.wrappedStream;
		this.wrappedStream = null;
		if (disposing && this.ownsStream)
		{
			stream?.Dispose();
		}

		base.Dispose(disposing);
	}

	#endregion Stream Overrides

	#region Private Member Functions

	private void ThrowIfDisposed()
	{
		if (this.wrappedStream == null)
		{
			throw new ObjectDisposedException(nameof(ProgressStream));
		}
	}

	private void OnBytesRead(int count)
	{
		this.totalBytesRead += count;
		this.TotalBytesReadChanged?.Invoke(this, EventArgs.Empty);
	}

	private void OnBytesWritten(int count)
	{
		this.totalBytesWritten += count;
		this.TotalBytesWrittenChanged?.Invoke(this, EventArgs.Empty);
	}

	#endregion Private Member Functions
}
