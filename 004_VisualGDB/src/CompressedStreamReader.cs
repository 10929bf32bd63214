/*
 * Presents a stored range of a source as read-only streams. ReadOnlyStreamView reads raw bytes at
 * its own position plus an offset taken from the source, clamped to the range length.
 * DecompressedStreamView passes such a raw view through a decompressor and imitates seeking on
 * data that can only be read forward. Both views advance their position only by the bytes a read
 * actually returned.
 */
using System;

public partial class CompressedStreamReader : IDisposable
{
	private partial class StreamSource : CompressedStreamReader.StreamViewBase, IDisposable
	{
		private class ReadOnlyStreamView : StreamSource.StreamViewBase
		{
			private readonly StreamSource source;
			private long position;

			public ReadOnlyStreamView(StreamSource source)
			{
				this.source = source;
			}

			public override long Length
			{
				get { return source.f.e; }
			}

			public override long Position
			{
				get { return position; }
				set
				{
					// Position may equal Length, the end of data, but not pass it; with Length
					// 100, setting 100 is allowed and 101 throws.
					if (value < 0L || value > Length)
						throw new ArgumentException(string.Concat("Invalid stream position: ", value.ToString()));
					position = value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SubStream.ClampLength(count, position, Length);
				int read = source.a.w.a(position + source.f.b, buffer, offset, count);
				if (read > 0)
					position += read;
				return read;
			}
		}

		private class DecompressedStreamView : StreamSource.StreamViewBase
		{
			private readonly ReadOnlyStreamView rawStream;
			private readonly Decompressor decompressor;
			private readonly long declaredLength;
			private long position;
			private ByteSource data;

			public DecompressedStreamView(ReadOnlyStreamView rawStream, Decompressor decompressor, long declaredLength)
			{
				this.rawStream = rawStream;
				this.decompressor = decompressor;
				this.declaredLength = declaredLength;
				// data is still null at this point, so this assignment takes the restart branch
				// and opens the first decompressed source.
				Position = 0L;
			}

			public override long DeclaredLength
			{
				get { return declaredLength; }
			}

			public override long Position
			{
				get { return position; }
				set
				{
					// Decompressed data cannot be rewound, so a backward move, or the first call,
					// disposes the current source, rewinds the raw view and decompresses again
					// from offset 0.
					if (value < position || data == null)
					{
						DisposeHelper.c<ByteSource>(ref data);
						rawStream.Position = 0L;
						position = 0L;
						data = decompressor.d_2(rawStream);
					}

					byte[] buffer = null;
					// Forward moves read and discard data in chunks of at most 262144 bytes;
					// seeking from 0 to 600000 reads 262144, 262144, then 75712.
					while (value > position)
					{
						if (buffer == null)
							buffer = new byte[Math.Min(262144L, value - position)];
						int chunk = (int)Math.Min((long)buffer.Length, value - Position);
						// A short read while skipping means the data ended before the target, and
						// this is treated as an error.
						if (data.b_2(buffer, 0, chunk) != chunk)
							throw new Exception(string.Concat("Failed to read compressed data at offset ", position.ToString()));
						position += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SubStream.ClampLength(count, position, Length);
				int read = data.b_2(buffer, offset, count);
				if (read > 0)
					position += read;
				return read;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				DisposeHelper.c<ByteSource>(ref data);
			}
		}
	}
}
