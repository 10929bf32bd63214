/*
 * Forwards all stream members to the wrapped stream. Position is the only exception: it reports
 * how many bytes were read through this wrapper, and Length reports a caller-supplied maximum.
 */
using System;
using System.IO;

class StreamWrappers
{
	class PositionTrackingStream : Stream
	{
		public PositionTrackingStream(Stream underlyingStream, long maxLength)
		{
			baseStream = underlyingStream;
			length = maxLength;
		}
		public override bool CanRead
		{
			get { return baseStream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return baseStream.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return baseStream.CanWrite; }
		}

		public override void Flush()
		{
			baseStream.Flush();
		}

		public override long Length
		{
			// The maxLength given at construction is reported but never enforced when reading.
			get { return length; }
		}

		public override long Position
		{
			get
			{
				// Only bytes returned by Read are counted, so this starts at zero even if the
				// inner stream was already part-way through.
				return bytesRead;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int rv = baseStream.Read(buffer, offset, count);
			// Writes and seeks bypass this counter, so after a Seek this value no longer matches
			// the inner stream's position.
			bytesRead += rv;
			return rv;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return baseStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			baseStream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			baseStream.Write(buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get
			{
				return baseStream.ReadTimeout;
			}
			set
			{
				baseStream.ReadTimeout = value;
			}
		}

		public override void Close()
		{
			baseStream.Close();
		}

		Stream baseStream;
		long length;
		long bytesRead;
	}
}
