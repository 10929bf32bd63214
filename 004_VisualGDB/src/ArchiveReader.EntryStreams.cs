/*
 * Exposes an archive entry as read-only streams. DirectEntryStream reads the stored bytes from the
 * owner's offset reader at the descriptor's offset. DecompressedEntryStream wraps one of these to
 * present the uncompressed data. Moving forward only decodes the bytes in between, but any
 * backward seek disposes the decompressor and decodes again from the start of the stored bytes.
 */
using System;

public partial class ArchiveReader : IDisposable
{
	private partial class ArchiveEntryStream : IArchiveEntry, IDisposable
	{
		private class DirectEntryStream : ReadOnlyStream
		{
			readonly ArchiveEntryStream entry;
			long position;

			public DirectEntryStream(ArchiveEntryStream entry)
			{
				this.entry = entry;
			}

			public override long Length
			{
				get { return entry.descriptor.StoredSize; }
			}

			public override long Position
			{
				get { return position; }
				set
				{
					if (value < 0L || value > Length)
						throw new ArgumentException("Invalid stream position: " + value.ToString());
					position = value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SegmentStream.ClampCount(count, position, Length);
				// Positions are relative to the entry, so the descriptor's offset is added to get
				// the archive offset. For example, position 100 in an entry at offset 4096 reads
				// from 4196. Only a positive result advances the position.
				int done = entry.owner.offsetReader.ReadAt(position + entry.descriptor.Offset, buffer, offset, count);
				if (done > 0)
					position += done;
				return done;
			}
		}

		private class DecompressedEntryStream : ReadOnlyStream
		{
			readonly DirectEntryStream rawStream;
			readonly CompressionMethod method;
			readonly long length;
			IDecompressor decompressor;
			long position;

			public DecompressedEntryStream(DirectEntryStream rawStream, CompressionMethod method, long length)
			{
				this.rawStream = rawStream;
				this.method = method;
				this.length = length;
				// With no decompressor yet, this setter creates one over the raw stream rewound to
				// 0.
				Position = 0L;
			}

			public override long Length
			{
				get { return length; }
			}

			public override long Position
			{
				get { return position; }
				set
				{
					// A backward seek restarts decoding from the beginning. A forward seek
					// decompresses and discards bytes through a buffer of at most 256 KiB, so
					// skipping 1 MiB takes four reads, and any short read throws.
					if (value < position || decompressor == null)
					{
						ActionDisposable.DisposeAndClear<IDecompressor>(ref decompressor);
						rawStream.Position = 0L;
						position = 0L;
						decompressor = method.CreateDecompressor(rawStream);
					}

					byte[] buffer = null;
					while (value > position)
					{
						if (buffer == null)
							buffer = new byte[Math.Min(262144L, value - position)];
						int chunk = (int)Math.Min((long)buffer.Length, value - Position);
						if (decompressor.Read(buffer, 0, chunk) != chunk)
							throw new Exception("Failed to read compressed data at offset " + position.ToString());
						position += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SegmentStream.ClampCount(count, position, Length);
				int done = decompressor.Read(buffer, offset, count);
				if (done > 0)
					position += done;
				return done;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				ActionDisposable.DisposeAndClear<IDecompressor>(ref decompressor);
			}
		}
	}
}
