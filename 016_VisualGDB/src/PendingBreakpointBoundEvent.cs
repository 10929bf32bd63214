using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;

// Sent when a breakpoint is bound

internal class PendingBreakpointBoundEvent : ProgramScopedSyncEvent, IDebugBreakpointBoundEvent2
{
    private readonly IDebugPendingBreakpoint2 m_bp;

    /// <summary>
    /// The bound breakpoints are not cached but queried from the pending breakpoint each time they
    /// are enumerated.
    /// </summary>
    public PendingBreakpointBoundEvent(IDebugProgram2 debugProgram, IDebugPendingBreakpoint2 bp) : base(debugProgram)
    {
        m_bp = bp;
    }

    public override Type EventInterface { get { return typeof(IDebugBreakpointBoundEvent2); } }

    // Enumerates the bound breakpoints that are bound to an individual location
    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        // The result reflects the pending breakpoint's state at the moment of the call, not at the
        // moment the event was created.
        return m_bp.EnumBoundBreakpoints(out ppEnum);
    }

    // Gets the pending breakpoint for this event    
    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
    {
        ppPendingBP = m_bp;
        return VSConstants.S_OK;
    }
}
