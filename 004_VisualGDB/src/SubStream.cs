/*
 * Exposes a window of an outer stream that starts at a fixed offset and is either bounded by a
 * length or, when the length is negative, runs to the end of the outer stream. Reads and writes go
 * straight to the outer stream, with counts clamped by ClampLength against a locally tracked
 * position. The constructor moves the outer stream to the window start, so the outer stream must
 * support setting Position.
 */
using System;
using System.IO;

public class SubStream : StreamWrapperBase
{
    private readonly long offset;
    private readonly long length;
    private readonly bool ownsOuter;
    private long position;

    public SubStream(Stream outer, long offset, long length, string areaName, bool ownsOuter)
    {
        k = outer;
        this.offset = offset;
        this.length = length;
        this.ownsOuter = ownsOuter;
        // A negative length skips this check; offset 100 and length 50 on a 120-byte outer stream
        // throws because 150 > 120.
        if (this.length >= 0L && this.offset + this.length > outer.Length)
            throw new Exception(string.Format("The {0} area extends beyond the end of outer stream ({1}+{2} > {3})", areaName, this.offset, this.length, outer.Length));
        k.Position = offset;
    }

    public override bool CanRead
    {
        get { return k.CanRead; }
    }

    public override bool CanWrite
    {
        get { return k.CanWrite; }
    }

    public override long Length
    {
        get
        {
            // An open-ended window reports what remains of the outer stream, for example 120 - 100
            // = 20.
            if (length < 0L)
                return k.Length - offset;
            return length;
        }
    }

    public override long Position
    {
        get { return k.Position - offset; }
        // Also updates the tracked position that clamping relies on, keeping it in step with the
        // outer stream.
        set { k.Position = offset + (position = value); }
    }

    public override void Flush()
    {
        k.Flush();
    }

    /// <summary>
    /// Returns how many of count bytes fit before limit. Count 10 at position 45 with limit 50
    /// gives 5, position 50 gives 0, position 51 throws, and a negative limit leaves count
    /// unchanged.
    /// </summary>
    public static int ClampLength(int count, long position, long limit)
    {
        if (count < 0)
            throw new ArgumentException("Length cannot be negative");
        if (limit < 0L)
            return count;
        if (position > limit)
            throw new ArgumentException(string.Format("Existing position ({0}) is outside the archive bounds (0..{1})", position, limit));
        if (position + count > limit)
            return (int)(limit - position);
        return count;
    }

    private int ClampToArea(int count)
    {
        return ClampLength(count, position, length);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = k.Read(buffer, offset, ClampToArea(count));
        // Advancing by the bytes actually read keeps the next clamp accurate.
        if (read >= 0)
            position += read;
        return read;
    }

    public override void SetLength(long value)
    {
        // Only an open-ended window can be resized.
        if (length >= 0L)
            throw new NotSupportedException("Cannot truncate streams with fixed length");
        // The new size is shifted by offset, so value 30 at offset 100 sets the outer length to
        // 130.
        k.SetLength(value + offset);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Writes are all-or-nothing: a write that would cross the window end throws instead of
        // writing part of the block.
        if (ClampToArea(count) != count)
            throw new Exception(string.Format("Cannot write {0} bytes at offset {1}", count, position));
        k.Write(buffer, offset, count);
        position += count;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The outer stream is disposed only on explicit disposal and only when this wrapper owns
        // it.
        if (disposing && ownsOuter)
            k.Dispose();
    }
}
