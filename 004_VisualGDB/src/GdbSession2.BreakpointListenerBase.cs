using System.Collections.Generic;

public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// The table of shared libraries loaded in the target, as the session last read it.
    /// </summary>
    public abstract class BreakpointListenerBase
    {
        protected List<GdbDebugger.SharedLibrary2> Libraries = new List<GdbDebugger.SharedLibrary2>();

        public abstract void OnTableLoaded(GdbSession2 session);
        public abstract GdbDebugger.SharedLibrary2 FindByName(string path);
        public abstract GdbDebugger.SharedLibrary2 FindByAddress(ulong address);
    }
}
