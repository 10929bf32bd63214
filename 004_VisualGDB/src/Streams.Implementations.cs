/*
 * Three Stream adapters: a write-only stream that passes writes to a ByteSink, a forward-only read
 * stream over a decompressor with a length given by the caller, and a window onto part of another
 * stream. Each disposes its inner object only when constructed with the matching ownership flag.
 * ConcatenatedStream also disposes the extra objects passed to it. In the first two, members they
 * do not support throw NotSupportedException.
 */
using System;
using System.IO;

/// <summary>
/// A write-only stream that passes all written data to a byte sink.
/// </summary>
public class ForwardingWriteStream : Stream
{
	private ByteSink sink;
	/// <summary>
	/// When true, Dispose also disposes and clears the sink. Otherwise the caller keeps ownership.
	/// </summary>
	private bool ownsSink;

	public ForwardingWriteStream(ByteSink sink, bool ownsSink)
	{
		this.sink = sink;
		this.ownsSink = ownsSink;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (ownsSink)
			ActionDisposable.DisposeAndClear(ref sink);
	}

	public override bool CanRead
	{
		get { return false; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	/// <summary>
	/// This stream holds no buffer, so Flush does nothing and does not flush the sink.
	/// </summary>
	public override void Flush()
	{
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Writes go straight through with no bounds or disposal check of their own.
		sink.Write(buffer, offset, count);
	}
}

/// <summary>
/// A read-only stream of known length that reads its data from a decompressor.
/// </summary>
public class ConcatenatedStream : Stream
{
	private IDecompressor decompressor;
	private bool ownsDecompressor;
	/// <summary>
	/// Reported by Length exactly as given. Read does not compare it with the bytes the
	/// decompressor delivers.
	/// </summary>
	private long length;
	private IDisposable[] extraDisposables;

	public ConcatenatedStream(IDecompressor decompressor, bool ownsDecompressor, long length, params IDisposable[] extraDisposables)
	{
		this.decompressor = decompressor;
		this.ownsDecompressor = ownsDecompressor;
		this.length = length;
		this.extraDisposables = extraDisposables;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (ownsDecompressor)
			ActionDisposable.DisposeAndClear(ref decompressor);
		// The extra disposables are disposed whatever ownsDecompressor says.
		ActionDisposable.DisposeAllAndClear(ref extraDisposables);
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return false; }
	}

	public override long Length
	{
		get { return length; }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override void Flush()
	{
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Returns whatever count the decompressor reports, which may be less than requested.
		return decompressor.Read(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
	}
}

/// <summary>
/// A view of a region of an outer stream. A negative length means the region extends to the end of the outer stream.
/// </summary>
public class SegmentStream : SeekableStream
{
	private Stream outer;
	private long offset;
	private long length;
	private bool ownsOuter;
	/// <summary>
	/// Bytes read or written through this segment, used for clamping. Position is instead derived
	/// from outer.Position, so the two agree only while nothing else moves the outer stream.
	/// </summary>
	private long position;

	public SegmentStream(Stream outer, long offset, long length, string areaName, bool ownsOuter)
	{
		this.outer = outer;
		this.offset = offset;
		this.length = length;
		this.ownsOuter = ownsOuter;
		// The bounds check is skipped for a negative, open-ended length.
		if (this.length >= 0 && this.offset + this.length > outer.Length)
			throw new Exception(string.Format("The {0} area extends beyond the end of outer stream ({1}+{2} > {3})", areaName, this.offset, this.length, outer.Length));

		// The outer stream is moved to the segment start so it matches the position field's
		// initial zero.
		this.outer.Position = offset;
	}

	public override bool CanRead
	{
		get { return outer.CanRead; }
	}

	public override bool CanWrite
	{
		get { return outer.CanWrite; }
	}

	public override long Length
	{
		get
		{
			if (length < 0)
				return outer.Length - offset;
			return length;
		}
	}

	public override long Position
	{
		get
		{
			return outer.Position - offset;
		}
		set
		{
			outer.Position = offset + (position = value);
		}
	}

	public override void Flush()
	{
		outer.Flush();
	}

	/// <summary>
	/// Example: count 100, position 950, length 1000 returns 50. At position 1000 it returns 0, and
	/// past 1000 it throws. A negative length returns count unchanged.
	/// </summary>
	public static int ClampCount(int count, long position, long length)
	{
		if (count < 0)
			throw new ArgumentException("Length cannot be negative");
		if (length < 0)
			return count;
		if (position > length)
			throw new ArgumentException(string.Format("Existing position ({0}) is outside the archive bounds (0..{1})", position, length));
		if (position + count > length)
			return (int)(length - position);
		return count;
	}

	private int ClampToSegment(int count)
	{
		return ClampCount(count, position, length);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Only successful reads with a non-negative count advance the tracked position.
		int done = outer.Read(buffer, offset, ClampToSegment(count));
		if (done >= 0)
			position += done;
		return done;
	}

	public override void SetLength(long value)
	{
		// Only open-ended segments can be resized. The outer stream's length becomes offset plus
		// value.
		if (length >= 0)
			throw new NotSupportedException("Cannot truncate streams with fixed length");
		outer.SetLength(value + offset);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// A write that would cross the segment end is rejected whole rather than cut short.
		if (ClampToSegment(count) != count)
			throw new Exception(string.Format("Cannot write {0} bytes at offset {1}", count, position));
		outer.Write(buffer, offset, count);
		position += count;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// The outer stream is disposed only on an explicit Dispose and only when this segment owns
		// it.
		if (disposing && ownsOuter)
			outer.Dispose();
	}
}
