/*
 * Wraps the payload writer's stream as a forward-only segment that records the stream position
 * when created. On disposal it stores the number of bytes written since then in the writer's entry
 * at the given index. It refuses seeking and Length, and throws rather than record a length above
 * 4294967295, the uint maximum.
 */
using System;
using System.IO;

public static partial class ArchiveWriter
{
	private partial class PayloadWriter : StreamBase, IByteSink, ISeekableWriter
	{
		private class PayloadSegmentStream : LeaveOpenStream
		{
			private readonly PayloadWriter writer;
			private readonly int index;
			private readonly long startPosition;

			public PayloadSegmentStream(PayloadWriter writer, int index)
				: base(writer.e, false)
			{
				this.writer = writer;
				this.index = index;
				startPosition = writer.e.Position;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					long length = writer.e.Position - startPosition;
					if (length > 4294967295L)
						throw new Exception("Payload too large");
					writer.d[index].a = length;
				}
				base.Dispose(disposing);
			}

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
