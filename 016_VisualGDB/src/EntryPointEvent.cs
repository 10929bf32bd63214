/*
 * Debugger entry-point event, tied to the program and thread of one debug context.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class EntryPointEvent : StopScopedEvent, IDebugEntryPointEvent2
{
	public override Type EventInterface => typeof(IDebugEntryPointEvent2);
	/// <summary>
	/// The context's program goes to the base; the context itself serves as the event's thread.
	/// </summary>
	public EntryPointEvent(DebugContext context) : base(context.Program) { thread = context; }
}
