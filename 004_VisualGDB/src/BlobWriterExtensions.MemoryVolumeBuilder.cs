/*
 * Wraps the builder's data stream while one payload is written. On disposal it records the number
 * of bytes written since construction as the size of the given slot.
 */
using System;
using System.IO;

public static partial class BlobWriterExtensions
{
	private partial class MemoryVolumeBuilder : IStreamProvider2, IBlobWriter, IBlobSource
	{
		private class LengthPatchingStream : ForwardingStream
		{
			readonly MemoryVolumeBuilder builder;
			readonly int slot;
			readonly long startPosition;

			public LengthPatchingStream(MemoryVolumeBuilder builder, int slot) : base(builder.data, false)
			{
				this.builder = builder;
				this.slot = slot;
				startPosition = builder.data.Position;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					long size = builder.data.Position - startPosition;
					// Sizes above 0xFFFFFFFF bytes are rejected, so a size recorded here always
					// fits in 32 bits.
					if (size > 0xFFFFFFFFL)
						throw new Exception("Payload too large");
					builder.slots[slot].Size = size;
				}
				base.Dispose(disposing);
			}

			/// <summary>
			/// The size is computed from the distance between positions, so seeking is refused.
			/// </summary>
			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override long Length
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}
		}
	}
}
