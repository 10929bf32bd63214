public partial class ListingBuilder {
    private partial class ChunkSet : ChunkModel.IChunkSource, ChunkModel.IChunkItem, ChunkModel.IChunkAnnotation {
        private partial class ListingChunk : ListingBuilder.ChunkSet.ChunkBase {
            public override System.Collections.Generic.IEnumerable<ChunkModel.IChunkItem> Items {
                get {
                    return this.items;
                }
            }
            public override System.Collections.Generic.IEnumerable<ChunkModel.IChunkAnnotation> Annotations {
                get {
                    // Annotations returns null rather than an empty sequence, so callers must
                    // check for null before enumerating.
                    return null;
                }
            }
            public override string Summary {
                get {
                    // The item count and repeat count are appended to the base summary. For
                    // example, 3 items repeated 4 times add " [3x4]".
                    return string.Concat(base.Summary, string.Format(" [{0}x{1}]", (object)this.items.Length, (object)this.repeatCount));
                }
            }
            public override string ToString() {
                // For example, with base.d of 16, 3 items and a repeat count of 4, this gives
                // "[+16 + 3 x 4]".
                return string.Format("[+{0} + {1} x {2}]", (object)base.d, (object)this.items.Length, (object)this.repeatCount);
            }
        }
    }
}
