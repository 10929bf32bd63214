/*
 * Adapts a ByteSource into a read-only, forward-only Stream whose Read forwards to the source's
 * b_2 method. Length reports the value given at construction, while Position, Seek, SetLength and
 * Write throw NotSupportedException. The source is released on dispose only when ownsSource is
 * set, but the extra disposables are handed to DisposeHelper.b in every case.
 */
using System;
using System.IO;

public class ByteSourceStream : Stream
{
    private ByteSource source;
    private readonly bool ownsSource;
    /// <summary>
    /// Taken on trust from the caller and never compared with what the source actually yields.
    /// </summary>
    private readonly long length;
    private IDisposable[] extraDisposables;

    public ByteSourceStream(ByteSource source, bool ownsSource, long length, params IDisposable[] extraDisposables)
    {
        this.source = source;
        this.ownsSource = ownsSource;
        this.length = length;
        this.extraDisposables = extraDisposables;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (ownsSource)
            DisposeHelper.c<ByteSource>(ref source);
        // Runs whatever the ownership flag says, so extra disposables belong to this stream once
        // passed in.
        DisposeHelper.b<IDisposable>(ref extraDisposables);
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override long Length
    {
        get { return length; }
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
        // The return value comes straight from the source, so a short read or zero is whatever b_2
        // reports.
        return source.b_2(buffer, offset, count);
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
        throw new NotSupportedException();
    }
}
