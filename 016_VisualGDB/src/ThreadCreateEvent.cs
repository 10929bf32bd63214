using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class ThreadCreateEvent : ProgramScopedSyncEvent, IDebugThreadCreateEvent2
{
	public override Type EventInterface => typeof(IDebugThreadCreateEvent2);
	/// <summary>
	/// The event's program comes from the context, and the context also serves as the reporting
	/// thread.
	/// </summary>
	public ThreadCreateEvent(DebugContext context) : base(context.Program) { thread = context; }
}
