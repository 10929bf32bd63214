/*
 * StreamWrapper passes every member through to an inner stream, except Read. Read keeps calling
 * the inner stream until the requested count is filled or the inner stream stops returning data.
 * Close closes the inner stream as well.
 */
using System.IO;

public partial class StreamUtilities
{
	private partial class StreamWrapper : Stream
	{
		public override bool CanRead => inner.CanRead;

		public override bool CanSeek => inner.CanSeek;

		public override bool CanWrite => inner.CanWrite;

		public override int ReadTimeout
		{
			get
			{
				return inner.ReadTimeout;
			}
			set
			{
				inner.ReadTimeout = value;
			}
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override long Length => inner.Length;

		public override long Position
		{
			get
			{
				return inner.Position;
			}
			set
			{
				inner.Position = value;
			}
		}

		public StreamWrapper(Stream stream)
		{
			inner = stream;
		}

		/// <summary>
		/// Example: count 100 with inner reads of 40, 40, then 0 returns 80. If the first inner
		/// read returns zero or less, that value is returned as is.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int num = 0;
			while (num < count)
			{
				int num2 = inner.Read(buffer, offset + num, count - num);
				if (num2 <= 0)
				{
					if (num <= 0)
					{
						return num2;
					}
					break;
				}
				num += num2;
			}
			return num;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return inner.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			inner.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			inner.Write(buffer, offset, count);
		}

		public override void Close()
		{
			inner.Close();
		}

		/// <summary>
		/// The wrapped stream, which receives every forwarded call.
		/// </summary>
		Stream inner;
	}
}
