/*
 * A debug-engine event that reports a thread's exit with its exit code; the context supplies the
 * program and also serves as the thread.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class ThreadDestroyEvent : ProgramScopedSyncEvent, IDebugThreadDestroyEvent2
{
	private uint exitCode;
	public override Type EventInterface => typeof(IDebugThreadDestroyEvent2);
	public ThreadDestroyEvent(DebugContext context, uint exitCode) : base(context.Program) { thread = context; this.exitCode = exitCode; }
	public int GetExitCode(out uint pdwExit) { pdwExit = exitCode; return 0; }
}
