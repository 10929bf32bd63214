public partial class ChunkedStream : System.IDisposable {
    private partial class StreamSource : ChunkedStream.ReadableStream, System.IDisposable {
        private partial class DirectReadStream : ChunkedStream.StreamSource.StreamBase {
            public DirectReadStream(ChunkedStream.StreamSource source) {
                this.source = source;
            }
            public override long Length {
                get {
                    return this.source.i.g;
                }
            }
            public override long Position {
                get {
                    return position;
                }
                set {
                    // Setting Position to exactly Length is allowed, so a seek to the end
                    // succeeds. For example, a Length of 100 accepts 0 through 100, while -1 or
                    // 101 throw ArgumentException.
                    if (value < 0L || value > Length) {
                        throw new System.ArgumentException(string.Concat("Invalid stream position: ", value.ToString()));
                    }
                    position = value;
                }
            }
            public override int Read(byte[] buffer, int offset, int count) {
                // The requested count is first passed through RangeHelper.g together with the
                // current position and Length, and the result replaces count before any data is
                // read.
                count = RangeHelper.g(count, position, Length);
                // The read position is shifted by source.i.h, so position 0 of this stream maps to
                // source.i.h in the call. For example, with source.i.h of 512 and position 10, the
                // call receives 522.
                int bytesRead = this.source.a.j.a(position + this.source.i.h, buffer, offset, count);
                // Position advances only on a positive result. A zero or negative return leaves it
                // unchanged and is handed back to the caller as is.
                if (bytesRead > 0) {
                    position += bytesRead;
                }
                return bytesRead;
            }
        }
        private partial class CompressedReadStream : ChunkedStream.StreamSource.StreamBase {
            /// <summary>
            /// The constructor ends by setting Position to 0. Because no reader exists yet, that
            /// assignment takes the reset branch of the setter and creates the first reader.
            /// </summary>
            public CompressedReadStream(ChunkedStream.StreamSource.DirectReadStream baseStream, CompressedSource source, long length) {
                this.baseStream = baseStream;
                compressedSource = source;
                this.length = length;
                Position = 0L;
            }
            public override long Length {
                get {
                    return this.length;
                }
            }
            public override long Position {
                get {
                    return this.position;
                }
                set {
                    // A backward move, or the very first assignment, restarts decoding from the
                    // beginning. The old reader is disposed, the base stream is rewound to 0 and a
                    // new reader comes from compressedSource.e_2. Forward moves keep the current
                    // reader.
                    if (value < this.position || this.reader == null) {
                        Disposer.i<SegmentReader>(ref this.reader);
                        this.baseStream.Position = 0L;
                        this.position = 0L;
                        this.reader = compressedSource.e_2(this.baseStream);
                    }
                    byte[] buffer = null;
                    // Forward moves read and discard data in chunks of at most 262144 bytes, using
                    // one buffer sized for the first chunk. For example, a jump of 1000 bytes
                    // allocates 1000 bytes and needs one read. A jump of 600000 bytes needs reads
                    // of 262144, 262144 and 75712.
                    while (value > this.position) {
                        if (buffer == null) {
                            buffer = new byte[System.Math.Min(262144L, value - this.position)];
                        }
                        int chunkSize = (int)System.Math.Min((long)buffer.Length, value - Position);
                        // Anything short of a full chunk ends the seek with an exception naming
                        // the offset reached so far. Position therefore never counts bytes that
                        // were not read.
                        if (this.reader.a_2(buffer, 0, chunkSize) != chunkSize) {
                            throw new System.Exception(string.Concat("Failed to read compressed data at offset ", this.position.ToString()));
                        }
                        this.position += chunkSize;
                    }
                }
            }
            public override int Read(byte[] buffer, int offset, int count) {
                count = RangeHelper.g(count, this.position, Length);
                // Reads continue from wherever the reader was left by the last seek or read, which
                // keeps the reader and position in step.
                int bytesRead = this.reader.a_2(buffer, offset, count);
                if (bytesRead > 0) {
                    this.position += bytesRead;
                }
                return bytesRead;
            }
            protected override void Dispose(bool disposing) {
                base.Dispose(disposing);
                // The reader is released after the base Dispose runs; baseStream is not disposed
                // here.
                Disposer.i<SegmentReader>(ref this.reader);
            }
        }
    }
}
