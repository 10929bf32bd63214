using System;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal class BreakpointEvent : StopScopedEvent, IDebugBreakpointEvent2
{
	public override Type EventInterface => typeof(IDebugBreakpointEvent2);
	public IDebugBoundBreakpoint2[] boundBreakpoints;
	public BreakpointEvent(DebugContext context) : base(context.Program) { thread = context; }
	/// <summary>
	/// The list must be filled in before the event is sent; the enumerator is built from it each
	/// time it is asked for.
	/// </summary>
	public int EnumBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum) { ppEnum = PendingBreakpoint.CreateBoundEnumerator(boundBreakpoints); return 0; }
}
