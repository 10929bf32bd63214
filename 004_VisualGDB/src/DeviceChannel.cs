using System;
using System.IO;

public partial class DeviceChannel : IDisposable
{
    public partial class DeviceChannelStream : Stream
    {
        public DeviceChannelStream(DeviceChannel owner, int channel, bool isWriteStream)
        {
            _owner = owner;
            _channel = channel;
            _isWriteStream = isWriteStream;
        }

        /// <summary>
        /// Each instance goes in one direction only; the flag chosen at construction decides
        /// whether it reads or writes.
        /// </summary>
        public override bool CanRead => !_isWriteStream;

        public override bool CanSeek => false;

        public override bool CanWrite => _isWriteStream;

        public override void Flush()
        {
            _owner.FlushChannel(_channel);
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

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
            // In read-fully mode the loop keeps reading until count bytes arrive. A first read of
            // zero or less is passed back unchanged; after that it returns the partial count.
            if (_readFully)
            {
                int done = 0;
                while (done < count)
                {
                    int read = _owner.ReadChannel(_channel, buffer, offset + done, count - done);
                    if (read <= 0)
                    {
                        if (done != 0)
                            break;
                        return read;
                    }
                    done += read;
                }
                return done;
            }
            return _owner.ReadChannel(_channel, buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes go straight to the transport and skip the owner's channel helpers.
            _owner._transport.WriteChannel(_owner._connectionHandle, _channel, buffer, offset, count);
        }
    }
}
