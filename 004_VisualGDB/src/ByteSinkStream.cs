/*
 * Adapts a ByteSink into a write-only, forward-only Stream that forwards every Write unchanged to
 * the sink's c_2 method. Reading, seeking, Length and Position all throw NotSupportedException,
 * and Flush does nothing. The ownsSink flag decides whether disposing the stream also passes the
 * sink to DisposeHelper.c.
 */
using System;
using System.IO;

public class ByteSinkStream : Stream
{
    private ByteSink sink;
    private readonly bool ownsSink;

    public ByteSinkStream(ByteSink sink, bool ownsSink)
    {
        this.sink = sink;
        this.ownsSink = ownsSink;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // A sink shared with other code is left untouched when ownsSink is false.
        if (ownsSink)
            DisposeHelper.c<ByteSink>(ref sink);
    }

    public override bool CanRead
    {
        get { return false; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return true; }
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

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Offset and count are passed through without checks, so any validation is up to the sink.
        sink.c_2(buffer, offset, count);
    }
}
