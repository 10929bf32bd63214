using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;

//This event notifies the session debug manager (SDM) that a breakpoint request has failed
//with an error in the debug engine.

internal class BreakpointErrorEvent2 : ProgramScopedSyncEvent, IDebugBreakpointErrorEvent2
{
    private readonly IDebugErrorBreakpoint2 m_breakpoint;

    /// <summary>
    /// The base receives null, so the failure is not reported against a specific program.
    /// </summary>
    public BreakpointErrorEvent2(IDebugErrorBreakpoint2 breakpoint) : base(null)
    {
        m_breakpoint = breakpoint;
    }

    public override Type EventInterface { get { return typeof(IDebugBreakpointErrorEvent2); } }

    // Retrieves the breakpoint that failed
    public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 breakpoint)
    {
        // The error breakpoint is returned as given, so a null passed to the constructor is
        // returned as null.
        breakpoint = m_breakpoint;
        return VSConstants.S_OK;
    }
};
