/*
 * A Stream base that reports itself as seekable. Seek is built on the derived class's Position and
 * Length.
 */
using System;
using System.IO;

public abstract class SeekableStream : Stream
{
	public override bool CanSeek
	{
		get { return true; }
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		long newPosition;
		switch (origin)
		{
			case SeekOrigin.Begin:
				newPosition = offset;
				break;
			case SeekOrigin.Current:
				newPosition = Position + offset;
				break;
			case SeekOrigin.End:
				newPosition = Length + offset;
				break;
			default:
				throw new ArgumentException("Invalid seek origin");
		}
		// Any range check is left to the derived Position setter. The returned value is the
		// position computed here.
		return Position = newPosition;
	}

	protected SeekableStream()
	{
	}
}
