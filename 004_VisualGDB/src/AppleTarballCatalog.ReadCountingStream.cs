/*
 * Wraps another stream and reports a caller-supplied length and a position that counts only bytes
 * handed out by Read; every other member passes straight to the wrapped stream.
 */
using System;
using System.IO;

internal partial class AppleTarballCatalog
{
	private class ReadCountingStream : Stream
	{
		readonly Stream _UnderlyingStream;
		/// <summary>
		/// Returned as Length in place of the wrapped stream's own length.
		/// </summary>
		readonly long _Size;
		long _Position;

		public ReadCountingStream(Stream underlyingStream, long size)
		{
			_UnderlyingStream = underlyingStream;
			_Size = size;
		}

		public override bool CanRead => _UnderlyingStream.CanRead;
		public override bool CanSeek => _UnderlyingStream.CanSeek;
		public override bool CanWrite => _UnderlyingStream.CanWrite;

		public override void Flush()
		{
			_UnderlyingStream.Flush();
		}

		public override long Length => _Size;
		/// <summary>
		/// Position can only be read; its value moves only through Read.
		/// </summary>
		public override long Position { get => _Position; set => throw new NotSupportedException(); }

		public override int Read(byte[] buffer, int offset, int count)
		{
			var result = _UnderlyingStream.Read(buffer, offset, count);
			// Adds the count actually returned, not the count asked for: asking for 4096 bytes and
			// getting 1000 moves Position by 1000, and a 0 at end of stream leaves it unchanged.
			_Position += result;
			return result;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _UnderlyingStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_UnderlyingStream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_UnderlyingStream.Write(buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get => _UnderlyingStream.ReadTimeout;
			set => _UnderlyingStream.ReadTimeout = value;
		}

		public override void Close()
		{
			_UnderlyingStream.Close();
		}
	}
}
