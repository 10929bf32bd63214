using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class BreakEvent : StopScopedEvent, IDebugBreakEvent2
{
	public override Type EventInterface => typeof(IDebugBreakEvent2);
	public BreakEvent(DebugContext context) : base(context.Program) { thread = context; }
}
