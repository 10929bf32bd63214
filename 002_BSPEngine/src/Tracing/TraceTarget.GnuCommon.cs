using System.Security;

namespace BSPEngine.Tracing {
    /// <summary>
    /// General information about the target for tracing purposes
    /// </summary>
    public struct TraceTargetParameters {
        /// <summary>
        /// Pointer size of the target, used alongside MaxStringSize to describe how the target lays
        /// out data for tracing.
        /// </summary>
        public int PointerSize;
        public int MaxStringSize;
        
        public TraceTargetParameters( int pointerSize, int maxStringSize ) {
            this.PointerSize   = pointerSize;
            this.MaxStringSize = maxStringSize;
        }
    }
}
