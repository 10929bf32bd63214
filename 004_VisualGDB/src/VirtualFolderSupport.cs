/*
 * Adapts ReadSource and WriteTarget objects to the .NET Stream API and provides a windowed view
 * over part of another stream. ForwardingWriteStream and SourceReadStream each work in one
 * direction only and cannot seek: they pass Write or Read straight through and, when they own the
 * wrapped object, release it through StreamReleaser on dispose. SubrangeStream exposes the bytes
 * from offset to offset+length of an outer stream. It moves the outer stream to the start of that
 * window when constructed and limits reads and writes to the window.
 */
using System;
using System.IO;

public class ForwardingWriteStream : Stream
{
	WriteTarget m_Target;
	/// <summary>
	/// Decides whether disposing this stream also releases the wrapped target.
	/// </summary>
	readonly bool m_OwnsTarget;

	public ForwardingWriteStream(WriteTarget target, bool ownsTarget)
	{
		m_Target = target;
		m_OwnsTarget = ownsTarget;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (m_OwnsTarget)
			StreamReleaser.Release(ref m_Target);
	}

	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => true;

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
	/// Writes go straight to the target, so this stream keeps no buffered data to flush.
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
		m_Target.Write(buffer, offset, count);
	}
}

public class SourceReadStream : Stream
{
	ReadSource m_Source;
	readonly bool m_OwnsSource;
	/// <summary>
	/// Reported as Length as given; it is not compared with the data the source actually returns.
	/// </summary>
	readonly long m_Length;
	IDisposable[] m_ExtraObjects;

	public SourceReadStream(ReadSource source, bool ownsSource, long length, params IDisposable[] extraObjects)
	{
		m_Source = source;
		m_OwnsSource = ownsSource;
		m_Length = length;
		m_ExtraObjects = extraObjects;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (m_OwnsSource)
			StreamReleaser.Release(ref m_Source);
		// The extra objects are released whether or not the source is owned.
		StreamReleaser.ReleaseAll(ref m_ExtraObjects);
	}

	public override bool CanRead => true;
	public override bool CanSeek => false;
	public override bool CanWrite => false;
	public override long Length => m_Length;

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
		return m_Source.Read(buffer, offset, count);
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

internal class SubrangeStream : StreamBase
{
	readonly Stream m_Stream;
	readonly long m_Offset;
	readonly long m_Length;
	readonly bool m_OwnsStream;
	/// <summary>
	/// Tracks the offset within the window and drives the read and write clamping, while the
	/// Position getter derives its value from the outer stream instead.
	/// </summary>
	long m_Position;

	public SubrangeStream(Stream stream, long offset, long length, string areaName, bool ownsStream)
	{
		m_Stream = stream;
		m_Offset = offset;
		m_Length = length;
		m_OwnsStream = ownsStream;
		// Example: offset 100 and length 50 on a 120-byte stream gives 150 > 120, so construction
		// throws and names the area.
		if (m_Offset + m_Length > stream.Length)
			throw new Exception(string.Format("The {0} area extends beyond the end of outer stream ({1}+{2} > {3})", areaName, m_Offset, m_Length, stream.Length));

		// Moves the outer stream to the window start, which matches m_Position starting at 0.
		m_Stream.Position = offset;
	}

	public override bool CanRead => m_Stream.CanRead;
	public override bool CanWrite => m_Stream.CanWrite;
	public override long Length => m_Length;

	public override long Position
	{
		get { return m_Stream.Position - m_Offset; }
		// Updates both the window offset and the outer position; the value is not range-checked
		// here.
		set { m_Stream.Position = m_Offset + (m_Position = value); }
	}

	public override void Flush()
	{
		m_Stream.Flush();
	}

	/// <summary>
	/// Returns how many of length bytes fit before limit. Example: length 30 at position 40 with
	/// limit 50 gives 10, and a position equal to limit gives 0. A negative length, or a position
	/// beyond limit, throws.
	/// </summary>
	public static int ClampLength(int length, long position, long limit)
	{
		if (length < 0)
			throw new ArgumentException("Length cannot be negative");
		if (position > limit)
			throw new ArgumentException(string.Format("Existing position ({0}) is outside the archive bounds (0..{1})", position, limit));
		if (position + length > limit)
			return (int)(limit - position);
		return length;
	}

	int ClampToRemaining(int length)
	{
		return ClampLength(length, m_Position, m_Length);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Reads are shortened at the window end rather than rejected, and m_Position advances by
		// the number of bytes actually read.
		int done = m_Stream.Read(buffer, offset, ClampToRemaining(count));
		if (done >= 0)
			m_Position += done;
		return done;
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Writes are never shortened: any write that would cross the window end throws before any
		// byte is written.
		if (ClampToRemaining(count) != count)
			throw new Exception(string.Format("Cannot write {0} bytes at offset {1}", count, m_Position));

		m_Stream.Write(buffer, offset, count);
		m_Position += count;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// The outer stream is disposed only when it is owned and Dispose was called explicitly.
		if (disposing && m_OwnsStream)
			m_Stream.Dispose();
	}
}
