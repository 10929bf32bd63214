public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// A shared library that GDB reported as loaded or unloaded (=library-loaded,
    /// =library-unloaded, or a target-specific record), queued until the next stop.
    /// </summary>
    public class BreakpointUpdate
    {
        public bool IsLoaded;
        public string Path;
        public bool SymbolsLoaded;
        public string SymbolPath;
        public ulong? BaseAddress;
        public ulong? Size;
        /// <summary>
        /// A library entry already built by the reader of the record; null to build one from the
        /// fields above.
        /// </summary>
        public GdbDebugger.SharedLibrary2 Library;
    }
}
