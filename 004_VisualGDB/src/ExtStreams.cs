/*
 * Two thin Stream adapters over the random-access reader and writer interfaces.
 * ForwardingWriteStream is write-only and non-seekable. It hands each Write straight to the target
 * without buffering, which is why Flush is empty. DisposableReadStream is read-only and
 * non-seekable, passes reads directly to its source and reports a length fixed at construction. On
 * disposal it frees the source only when it owns it, and always frees the extra resources handed
 * to it. Every unsupported member throws NotSupportedException rather than returning a default
 * value.
 */
using System;
using System.IO;

public class ForwardingWriteStream : Stream
{
	public ForwardingWriteStream(IRandomAccessStreamWriter target, bool leaveOpen)
	{
		this.target = target;
		this.leaveOpen = leaveOpen;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (leaveOpen)
			Disposable.Free(ref target);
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

	public override void Flush()
	{
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get
		{
			throw new NotSupportedException();
		}
		set
		{
			throw new NotSupportedException();
		}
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
		// The buffer, offset and count are passed through unchanged, so each call makes exactly
		// one ReplaceContents call on the target.
		target.ReplaceContents(buffer, offset, count);
	}

	IRandomAccessStreamWriter target;
	bool leaveOpen;
}

public class DisposableReadStream : Stream
{
	/// <summary>
	/// The params array lets callers attach any number of extra objects, such as the streams this
	/// reader depends on, so they are released together with this stream.
	/// </summary>
	public DisposableReadStream(IRandomAccessStreamReader underlyingStream, bool ownsStream, long length, params IDisposable[] owned)
	{
		source = underlyingStream;
		ownsSource = ownsStream;
		this.length = length;
		ownedResources = owned;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// A source the caller still owns is left open; the owned resource array is freed
		// regardless of ownsSource.
		if (ownsSource)
			Disposable.Free(ref source);
		Disposable.Free(ref ownedResources);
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

	public override void Flush()
	{
	}

	public override long Length
	{
		// This is the value given to the constructor and is not checked against what the source
		// actually returns.
		get { return length; }
	}

	public override long Position
	{
		get
		{
			throw new NotSupportedException();
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Reads are not clamped to Length, and a short count from the source is returned as is.
		return source.Read(buffer, offset, count);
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

	IRandomAccessStreamReader source;
	bool ownsSource;
	long length;
	IDisposable[] ownedResources;
}
