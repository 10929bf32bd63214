public abstract partial class LocationDecoder {
    public partial class SegmentedDecoder : LocationDecoder {
        public SegmentedDecoder(byte[] data, Postprocessor[] postprocessors) {
            this.reader = new OperationReader(data, 0, -1);
            // The dictionary is created only once a postprocessor is enumerated, so it stays null
            // when there are none. maxLength ends as the largest d seen. A later postprocessor
            // with the same c replaces the earlier entry.
            foreach (Postprocessor postprocessor in MeldeTia.Tools.DataExtensions.EnsureNotNull<Postprocessor>((System.Collections.Generic.IEnumerable<Postprocessor>)postprocessors)) {
                this.maxLength = System.Math.Max(this.maxLength, postprocessor.d);
                if (this.postprocessorsByOffset == null) {
                    this.postprocessorsByOffset = new System.Collections.Generic.Dictionary<int, Postprocessor>();
                }
                this.postprocessorsByOffset[postprocessor.c] = postprocessor;
            }
        }
        public override System.Collections.Generic.List<LocationExpression> Steps {
            get {
                // Steps is null here, not an empty list.
                return null;
            }
        }
        public override void Advance(uint count) {
            base.Advance(count);
            // reader.c moves by the same count as the base position so the two stay in step.
            this.reader.c += (int)count;
        }
        public StreamSegment GetSegment(int offset = 0) {
            // The offset is relative to reader.c. If a postprocessor is keyed at that exact
            // position, the segment is built from reader.q.Length minus its d instead of from
            // position. For example, a q of length 100 and a d of 8 give 92.
            int position = this.reader.c + offset;
            Postprocessor postprocessor;
            if (this.postprocessorsByOffset != null && this.postprocessorsByOffset.TryGetValue(position, out postprocessor)) {
                return new StreamSegment(this.reader.q, this.reader.q.Length - postprocessor.d);
            }
            return new StreamSegment(this.reader.q, position);
        }
    }
}
