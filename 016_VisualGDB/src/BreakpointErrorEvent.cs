using System;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal class BreakpointErrorEvent : ImmediateProgramEvent, IDebugBreakpointErrorEvent2
{
	private PendingBreakpoint breakpoint;
	public override Type EventInterface => typeof(IDebugBreakpointErrorEvent2);
	/// <summary>
	/// Reported without a program, as an immediate event.
	/// </summary>
	public BreakpointErrorEvent(PendingBreakpoint breakpoint) : base(null) { this.breakpoint = breakpoint; }
	public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP) { ppErrorBP = breakpoint; return 0; }
}
