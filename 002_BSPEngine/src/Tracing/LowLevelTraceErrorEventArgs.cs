using System;

namespace BSPEngine.Tracing {
    /// <summary>
    /// Event arguments for when an error occurs in response to a request made in a callback,
    /// e.g. in response to a tracepoint hit.
    /// </summary>
    public class LowLevelTraceErrorEventArgs : EventArgs {
        /// <summary>
        /// Wraps the failure raised while serving a request made from a callback such as a
        /// tracepoint hit.
        /// </summary>
        public Exception Exception;
        /// <summary>
        /// Marks whether the error is fatal rather than recoverable.
        /// </summary>
        public bool IsFatal;

        public LowLevelTraceErrorEventArgs(Exception exception, bool isFatal) {
            this.Exception = exception;
            this.IsFatal = isFatal;
        }
    }
}
