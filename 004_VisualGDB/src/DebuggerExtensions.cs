/*
 * Extension methods on DebugSession2 that wrap its debug-adapter requests: reading a thread's top
 * stack frame, evaluating an expression in a frame, stepping over, and ending the session.
 */
using MeldeTia.Tools;

public static class DebuggerExtensions
{
	public static int GetFrameLine(this DebugSession2 d, int threadId)
	{
		DapResponseBodies.StackTraceResponseBody stackTrace = d.QueryStackTrace(new DapRequestArguments.ThreadReference() { ThreadId = threadId, ThreadIdHint = 1 });
		if (stackTrace.StackFrames.IsNullOrEmpty())
			throw new System.Exception("No stack frames returned");
		// Returns the top frame's id, not its line; this is the value Evaluate expects as frameId.
		return stackTrace.StackFrames[0].Id;
	}
	public static int GetFrameAddress(this DebugSession2 d, int threadId)
	{
		DapResponseBodies.StackTraceResponseBody stackTrace = d.QueryStackTrace(new DapRequestArguments.ThreadReference() { ThreadId = threadId, ThreadIdHint = 1 });
		if (stackTrace.StackFrames.IsNullOrEmpty())
			throw new System.Exception("No stack frames returned");
		// Returns the top frame's source line number.
		return stackTrace.StackFrames[0].Line;
	}
	public static string Evaluate(this DebugSession2 d, string expression, int frameId)
	{
		// Evaluates in the repl context and returns only the result text.
		return d.EvaluateExpression(new DapRequestArguments.EvaluateArguments() { Expression = expression, FrameId = frameId, Context = "repl" }).Result;
	}
	public static void Step(this DebugSession2 d, bool synchronous, int? threadId = null)
	{
		d.StepOver(new DapRequestArguments.ThreadArguments() { ThreadId = threadId }, synchronous);
	}
	public static void Resume(this DebugSession2 d, bool alwaysFetchAll, bool ignoreErrorCodes = false)
	{
		// True terminates the session with default arguments; false disconnects but leaves the
		// debuggee running.
		if (alwaysFetchAll)
			d.Terminate(default(DapRequestArguments.RestartArguments), ignoreErrorCodes);
		else
			d.Disconnect(new DapRequestArguments.DisconnectArguments() { TerminateDebuggee = false }, ignoreErrorCodes);
	}
}
