using System;
using System.IO;

public partial class DeviceChannel : IDisposable
{
    /// <summary>
    /// The session the channel belongs to and its native LIBSSH2_CHANNEL handle.
    /// </summary>
    internal readonly FileSystemProvider _transport;
    internal IntPtr dct;

    /// <summary>
    /// The channel's stdin writer, stdout reader and stderr reader.
    /// </summary>
    public DeviceChannelStream k1;
    public DeviceChannelStream y;
    public DeviceChannelStream l;

    /// <summary>
    /// The SSH connection that the channel was opened on.
    /// </summary>
    public SshConnectionInfo Connection => _transport.Connection;

    internal DeviceChannel(FileSystemProvider transport, IntPtr handle)
    {
        _transport = transport;
        dct = handle;
    }

    /// <summary>
    /// Waits for data on the stream (0: stdout, 1: stderr) and reads it: the byte count, 0 at
    /// EOF, or a negative libssh2 error.
    /// </summary>
    protected virtual int ReadExtended(int streamId, byte[] buffer, int offset, int count)
    {
        return _transport.ReadStream(dct, streamId, buffer, offset, count);
    }

    internal void FlushChannel(int streamId)
    {
        int result = _transport.RunBlocking(() => Libssh2Native.libssh2_channel_flush_ex(dct, streamId));
        if (result < 0)
            throw new Libssh2Error(result);
    }

    /// <summary>
    /// Tells the remote command that no more input follows (EOF on its stdin).
    /// </summary>
    public void SendEof()
    {
        int result = _transport.RunBlocking(() => Libssh2Native.libssh2_channel_send_eof(dct));
        if (result < 0)
            throw new Libssh2Error(result);
    }

    /// <summary>
    /// Closes the channel and frees its native handle.
    /// </summary>
    public virtual void Dispose()
    {
        if (dct == IntPtr.Zero)
            return;
        // The session freed its channels with itself.
        if (_transport.IsClosed)
        {
            dct = IntPtr.Zero;
            return;
        }
        _transport.RunBlocking(() => Libssh2Native.libssh2_channel_close(dct));
        _transport.FreeChannel(ref dct);
    }

    public partial class DeviceChannelStream : Stream
    {
        private readonly DeviceChannel _owner;
        private readonly int _channel;
        private readonly bool _isWriteStream;
        private bool _readFully;

        public DeviceChannelStream(DeviceChannel owner, int channel, bool isWriteStream)
        {
            _owner = owner;
            _channel = channel;
            _isWriteStream = isWriteStream;
        }

        /// <summary>
        /// When set, a read waits until the whole count has arrived (or the stream ends), as a
        /// reader of fixed-size records such as tar blocks needs.
        /// </summary>
        public bool ReadFully
        {
            get { return _readFully; }
            set { _readFully = value; }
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
                    int read = _owner.ReadExtended(_channel, buffer, offset + done, count - done);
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
            return _owner.ReadExtended(_channel, buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes go straight to the transport and skip the owner's channel helpers.
            _owner._transport.WriteChannel(_owner.dct, _channel, buffer, offset, count);
        }
    }
}
