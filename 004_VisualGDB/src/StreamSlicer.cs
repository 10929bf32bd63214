using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public partial class StreamSlicer : IDisposable
{
    private partial class SliceStream : Stream
    {
        public SliceStream(StreamSlicer owner, long offset, long length)
        {
            a = owner;
            e = offset;
            this.b = length;
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override long Length => b;

        public override long Position
        {
            // The underlying stream is shared, so the position is always derived from it minus
            // this slice's start.
            get => a.f.Position - e;
            set
            {
                a.f.Position = value + e;
                // Records that the position has been set; otherwise the first Read seeks to the
                // slice start, since another reader may have moved the shared stream.
                i = true;
            }
        }

        public override void Flush()
        {
            a.f.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!i)
                Position = 0;

            long remaining = Length - Position;
            if (count > remaining)
                count = (int)remaining;
            if (remaining <= 0)
                return 0;

            return a.f.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition = 0;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPosition = offset;
                    break;

                case SeekOrigin.Current:
                    newPosition = Position + offset;
                    break;

                case SeekOrigin.End:
                    newPosition = Length + offset;
                    break;

                default:
                    throw new ArgumentException("origin");
            }
            // Seeking exactly to Length is rejected, so an empty slice cannot be seeked at all.
            if ((newPosition < 0) || (newPosition >= Length))
                throw new ArgumentException("offset");
            Position = newPosition;
            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
