/*
 * Gives two read views over a region of an underlying source: one reads raw bytes, and the other
 * decompresses the data that the raw view returns. The compressed view can only move forward, by
 * decoding and discarding bytes, so seeking backwards restarts decompression from offset zero.
 * Both views advance their position only by the number of bytes a read actually returned.
 */
using System;

public partial class DecompressingStream : IDisposable
{
	private partial class StreamHolder : i, IDisposable
	{
		private class RawStreamView : brz
		{
			private readonly StreamHolder _owner;
			private long _position;

			public RawStreamView(StreamHolder owner)
			{
				_owner = owner;
			}

			public override long SourceLength => _owner.g.b;

			public override long Position
			{
				get => _position;
				set
				{
					// Positions equal to Length are accepted, so a reader can sit at the end of
					// the data.
					if (value < 0L || value > Length)
						throw new ArgumentException("Invalid stream position: " + value.ToString());
					_position = value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = ol3.e(count, _position, Length);
				// The view's position is shifted by _owner.g.c before the read, so position 0 of
				// this view maps to that point in the source.
				int done = _owner.q.g.c(_position + _owner.g.c, buffer, offset, count);
				if (done > 0)
					_position += done;
				return done;
			}
		}

		private class CompressedStreamView : brz
		{
			private readonly RawStreamView _raw;
			private readonly vs2 _decompressor;
			private readonly long _length;
			private ii2 _stream;
			private long _position;

			public CompressedStreamView(RawStreamView raw, vs2 decompressor, long length)
			{
				_raw = raw;
				_decompressor = decompressor;
				_length = length;
				// _stream is still null here, so this assignment creates the first decompression
				// stream.
				Position = 0L;
			}

			public override long Length => _length;

			public override long Position
			{
				get => _position;
				set
				{
					// A backward seek or a missing stream disposes the current stream, rewinds the
					// raw view and starts decoding again from the beginning.
					if (value < _position || _stream == null)
					{
						yr2.b<ii2>(ref _stream);
						_raw.Position = 0L;
						_position = 0L;
						_stream = _decompressor.c(_raw);
					}

					byte[] buffer = null;
					while (value > _position)
					{
						if (buffer == null)
							buffer = new byte[Math.Min(262144L, value - _position)];

						int chunk = (int)Math.Min((long)buffer.Length, value - Position);
						// Any short read is treated as a failure, because skipped bytes must be
						// fully consumed to reach the target offset.
						if (_stream.d_2(buffer, 0, chunk) != chunk)
							throw new Exception("Failed to read compressed data at offset " + _position.ToString());
						_position += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = ol3.e(count, _position, Length);
				int done = _stream.d_2(buffer, offset, count);
				if (done > 0)
					_position += done;
				return done;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				yr2.b<ii2>(ref _stream);
			}
		}
	}
}
