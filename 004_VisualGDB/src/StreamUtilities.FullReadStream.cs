/*
 * Wraps a stream and forwards every member unchanged except Read. Read keeps calling the inner
 * stream until the requested count is filled or the inner stream returns zero or less. Callers can
 * therefore treat a short result as end of data rather than as a partial read.
 */
using System.IO;

class StreamUtilities
{
	class FullReadStream : Stream
	{
		public FullReadStream(Stream stream)
		{
			innerStream = stream;
		}
		public override bool CanRead
		{
			get { return innerStream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return innerStream.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return innerStream.CanWrite; }
		}

		public override void Flush()
		{
			innerStream.Flush();
		}

		public override long Length
		{
			get { return innerStream.Length; }
		}

		public override long Position
		{
			get
			{
				return innerStream.Position;
			}
			set
			{
				innerStream.Position = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int numberOfBytesRead = 0;

			// For a count of 100, inner reads of 40 then 60 return 100. Inner reads of 40 then 0
			// return 40.
			while (numberOfBytesRead < count)
			{
				int bytes = innerStream.Read(buffer, offset + numberOfBytesRead, count - numberOfBytesRead);

				if (bytes <= 0)
				{
					// Once some bytes have arrived, that partial total is returned. If nothing was
					// read, the inner result (zero or negative) is passed back as is.
					if (numberOfBytesRead > 0)
						return numberOfBytesRead;

					return bytes;
				}

				numberOfBytesRead += bytes;
			}
			return numberOfBytesRead;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return innerStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			innerStream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			innerStream.Write(buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get
			{
				return innerStream.ReadTimeout;
			}
			set
			{
				innerStream.ReadTimeout = value;
			}
		}

		public override void Close()
		{
			innerStream.Close();
		}

		Stream innerStream;
	}
}
