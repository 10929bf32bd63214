/*
 * Reports a finished step to the IDE as an event of the context's program, with the context as its
 * thread.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class StepCompleteEvent : StopScopedEvent, IDebugStepCompleteEvent2
{
	public override Type EventInterface => typeof(IDebugStepCompleteEvent2);
	public StepCompleteEvent(DebugContext context) : base(context.Program) { thread = context; }
}
