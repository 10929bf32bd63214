public static partial class Payloads {
    private partial class SizedPayloadWriter : StreamBase, IWriteSink, IPayloadWriter {
        private partial class LengthPatchStream : WrapperStream {
            /// <summary>
            /// The wrapper is built over writer.c with false passed to the base. It records
            /// writer.c's current position as the payload start and keeps index to find its slot in
            /// owner.b.
            /// </summary>
            public LengthPatchStream(Payloads.SizedPayloadWriter writer, int index) : base(writer.c, false) {
                owner = writer;
                this.index = index;
                this.startPosition = writer.c.Position;
            }
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    // The size is the number of bytes by which owner.c advanced since
                    // construction. For example, a start of 100 and an end of 1124 give 1024.
                    // Anything over 4294967295 throws before owner.b[index].b is set, and nothing
                    // is recorded when disposing is false.
                    long size = owner.c.Position - this.startPosition;
                    if (size > 4294967295L) {
                        throw new System.Exception("Payload too large");
                    }
                    owner.b[this.index].b = size;
                }
                base.Dispose(disposing);
            }
            public override long Seek(long offset, System.IO.SeekOrigin origin) {
                // Seek and Length both throw NotSupportedException, so callers cannot reposition
                // or query size through this wrapper.
                throw new System.NotSupportedException();
            }
            public override long Length {
                get {
                    throw new System.NotSupportedException();
                }
                set {
                    throw new System.NotSupportedException();
                }
            }
        }
    }
}
