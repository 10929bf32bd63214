/*
 * Exposes one numbered stream of a DeviceChannel as a non-seekable Stream that is either read-only
 * or write-only, chosen by the constructor flag. Reads go through the channel's ReadStream for
 * this stream id, writes go to the channel's transport together with the channel handle, and Flush
 * is forwarded to the channel. Length, Position, Seek and SetLength all throw
 * NotSupportedException.
 */
using System;
using System.IO;

public partial class DeviceChannel : IDisposable
{
	public partial class DeviceStream : Stream
	{
		public override bool CanRead => !isWriteStream;

		public override bool CanSeek => false;

		public override bool CanWrite => isWriteStream;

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

		public DeviceStream(DeviceChannel channel, int streamId, bool isWriteStream)
		{
			this.channel = channel;
			this.streamId = streamId;
			this.isWriteStream = isWriteStream;
		}

		public override void Flush()
		{
			channel.FlushStream(streamId);
		}

		public override long Length => throw new NotSupportedException();

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// With readFully set, the loop keeps reading until count bytes arrive or the channel
			// returns zero or less. If nothing was read, that zero or negative value is returned
			// unchanged; otherwise the partial total is returned. Example: count 100, reads of 60
			// then 0 return 60.
			if (readFully)
			{
				int num = 0;
				while (num < count)
				{
					int num2 = channel.ReadStream(streamId, buffer, offset + num, count - num);
					if (num2 <= 0)
					{
						if (num == 0)
						{
							return num2;
						}
						break;
					}
					num += num2;
				}
				return num;
			}
			return channel.ReadStream(streamId, buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			channel.Transport.WriteStream(channel.Handle, streamId, buffer, offset, count);
		}
	}
}
