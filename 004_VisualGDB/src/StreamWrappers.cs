/*
 * Wraps a stream so that reads keep calling the inner stream until the requested count is filled
 * or input ends; every other member, including Close, is forwarded unchanged.
 */
using System.IO;

public partial class StreamWrappers
{
    private partial class ReadFullyStream : Stream
    {
        private readonly Stream _inner;

        public ReadFullyStream(Stream inner)
        {
            _inner = inner;
        }

        public override bool CanRead => _inner.CanRead;

        public override bool CanSeek => _inner.CanSeek;

        public override bool CanWrite => _inner.CanWrite;

        public override void Flush()
        {
            _inner.Flush();
        }

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            // Example: count 512 with inner reads of 200, 300 and then 0 returns 500; a 0 or
            // negative first read is returned as is.
            while (done < count)
            {
                int read = _inner.Read(buffer, offset + done, count - done);
                if (read <= 0)
                {
                    if (done <= 0)
                        return read;
                    return done;
                }
                done += read;
            }
            return done;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        public override int ReadTimeout
        {
            get => _inner.ReadTimeout;
            set => _inner.ReadTimeout = value;
        }

        public override void Close()
        {
            _inner.Close();
        }
    }
}
