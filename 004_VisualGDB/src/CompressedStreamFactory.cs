/*
 * Exposes a byte region of a shared source as a bounded stream, plus a decompressing stream
 * layered on top of it. SubStreamView reads through the factory's random-access reader, shifting
 * each read by the region's offset. CompressedStreamView creates a codec reader over a
 * SubStreamView and can only move forward natively. To seek backwards, it rewinds the sub-stream
 * to zero, builds a fresh reader and reads forward while discarding bytes. A reader exists only
 * after Position has been set once, which the constructor does by assigning zero.
 */
using System;
using Dravidor;

public partial class CompressedStreamFactory : IDisposable
{
	private partial class CompressedSubStream : SubStreamBase, IDisposable
	{
		private class SubStreamView : ViewStreamBase
		{
			public SubStreamView(CompressedSubStream owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// The view's length is the region's length, so position zero maps to the region's
			/// first byte.
			/// </summary>
			public override long Length => owner.region.Length;

			public override long Position
			{
				get
				{
					return position;
				}
				set
				{
					// A position equal to Length is allowed, which puts the view at end of stream.
					if ((value < 0) || (value > Length))
						throw new ArgumentException("Invalid stream position: " + value);
					position = value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = StreamMath.ClampCount(count, position, Length);

				// The view-relative position becomes an absolute source offset, e.g. region offset
				// 4096 with position 10 reads at 4106.
				int rv = owner.factory.randomAccessReader.ReadAtOffset(position + owner.region.Offset, buffer, offset, count);
				if (rv > 0)
					position += rv;
				return rv;
			}

			private CompressedSubStream owner;
			private long position;
		}

		private class CompressedStreamView : ViewStreamBase
		{
			public CompressedStreamView(SubStreamView owner, ICompressionCodec source, long length)
			{
				this.owner = owner;
				this.source = source;
				this.length = length;
				// Because reader is still null, this assignment takes the rebuild branch and
				// creates the first codec reader.
				Position = 0;
			}

			public override long Length => length;

			public override long Position
			{
				get
				{
					return readPosition;
				}
				set
				{
					// A codec reader cannot rewind, so moving backwards restarts decoding from the
					// start of the compressed data. For example, going from 100 to 50 rebuilds the
					// reader and then discards 50 bytes.
					if ((value < readPosition) || (reader == null))
					{
						Disposable.Free(ref reader);
						owner.Position = 0;
						readPosition = 0;
						reader = source.CreateReader(owner);
					}

					byte[] buffer = null;
					while (value > readPosition)
					{
						if (buffer == null)
							buffer = new byte[Math.Min(262144L, value - readPosition)];

						// Position returns readPosition here, so the chunk is the smaller of the
						// buffer size and the bytes still to skip. Skipping 600000 bytes reads
						// chunks of 262144, 262144 and 75712.
						int chunk = (int)Math.Min((long)buffer.Length, value - Position);
						// A short read while skipping means the compressed data ended before the
						// target position, so the seek fails instead of stopping early.
						if (reader.Read(buffer, 0, chunk) != chunk)
							throw new Exception("Failed to read compressed data at offset " + readPosition);
						readPosition += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = StreamMath.ClampCount(count, readPosition, Length);

				int rv = reader.Read(buffer, offset, count);
				if (rv > 0)
					readPosition += rv;
				return rv;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				// The codec reader is released along with the view, and the SubStreamView owner is
				// left alone.
				Disposable.Free(ref reader);
			}

			private SubStreamView owner;
			private ICompressionCodec source;
			private long length;
			private IRandomAccessStreamReader reader;
			private long readPosition;
		}
	}
}
