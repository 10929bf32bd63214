/// <summary>
/// Debugger actions that the documents shown in place of source (the fallback documents) offer
/// as buttons and hand to the debugger that opened them.
/// </summary>
public enum DebugCommand
{
	ResumeExecution,
	StopDebugging,
	ViewCallerFrame,
	ViewDisassembly,
	ViewLog,
}
