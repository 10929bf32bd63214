using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using VisualGDB;


//
// Message sent when a single breakpoint has been unbound by the engine

class BreakpointUnboundEvent : ImmediateProgramEvent, IDebugBreakpointUnboundEvent2
{
    private readonly BoundBreakpoint m_bs;

    /// <summary>
    /// The base receives null, so the event carries no program of its own.
    /// </summary>
    public BreakpointUnboundEvent(BoundBreakpoint breakpoint) : base(null)
    {
        m_bs = breakpoint;
    }

    public override Type EventInterface { get { return typeof(IDebugBreakpointUnboundEvent2); } }

    // Get the breakpoint that was unbound by this event
    public int GetBreakpoint (out IDebugBoundBreakpoint2 ppBP)
    {
        ppBP = m_bs;
        return VSConstants.S_OK;
    }

    // Get the reason this breakpoint was unbound
    public int GetReason(enum_BP_UNBOUND_REASON[] pdwUnboundReason)
    {
        // Code unloading is always reported as the reason, whatever actually caused the unbind.
        pdwUnboundReason[0] = enum_BP_UNBOUND_REASON.BPUR_CODE_UNLOADED;
        return VSConstants.S_OK;
    }
}
