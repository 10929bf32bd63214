/*
 * Wraps a stream, reports a fixed length given at construction and counts bytes read as its own
 * position from zero. Reads, writes, seeks and flushes go straight to the inner stream, but only
 * reads move the counted position, and setting Position throws.
 */
using System;
using System.IO;

public partial class StreamWrappers
{
	private class OffsetStream : Stream
	{
		readonly Stream m_Stream;
		readonly long m_Length;
		long m_Position;

		public OffsetStream(Stream stream, long length)
		{
			m_Stream = stream;
			m_Length = length;
		}

		public override bool CanRead => m_Stream.CanRead;
		public override bool CanSeek => m_Stream.CanSeek;
		public override bool CanWrite => m_Stream.CanWrite;

		public override void Flush()
		{
			m_Stream.Flush();
		}

		public override long Length => m_Length;

		public override long Position
		{
			get { return m_Position; }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int done = m_Stream.Read(buffer, offset, count);
			// Adds the bytes actually returned, which can be fewer than requested.
			m_Position += done;
			return done;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// Moves the inner stream without changing the counted position.
			return m_Stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			m_Stream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			m_Stream.Write(buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get { return m_Stream.ReadTimeout; }
			set { m_Stream.ReadTimeout = value; }
		}

		public override void Close()
		{
			// Closing the wrapper closes the wrapped stream too.
			m_Stream.Close();
		}
	}
}
