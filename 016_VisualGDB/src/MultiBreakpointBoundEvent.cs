using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using VisualGDB;

// Reports that a breakpoint was bound to the debugee
class MultiBreakpointBoundEvent : ImmediateProgramEvent, IDebugBreakpointBoundEvent2
{
    private readonly PendingBreakpoint m_owner;
    private readonly BoundBreakpoint[] m_bs;

    /// <summary>
    /// Only the breakpoints passed in are reported, not every breakpoint bound to the owner.
    /// </summary>
    public MultiBreakpointBoundEvent(PendingBreakpoint owner, BoundBreakpoint[] bs) : base(null)
    {
        m_owner = owner;
        m_bs = bs;
    }
    public override Type EventInterface { get { return typeof(IDebugBreakpointBoundEvent2); } }

    // Get the breakpoints bound by this event
    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        // Arrays are covariant, so the bound breakpoint array can be exposed as the interface type
        // without copying.
        IDebugBoundBreakpoint2[] outs = m_bs;
        ppEnum = PendingBreakpoint.CreateBoundEnumerator(outs);
        return VSConstants.S_OK;
    }

    // Get the pending breakpoint that created this event
    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
    {
        ppPendingBP = m_owner;
        return VSConstants.S_OK;
    }
}
