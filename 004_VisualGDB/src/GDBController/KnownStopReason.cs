/*
 * Reasons a debug session stopped, with Other for anything not listed here.
 */
namespace GDBController
{
	public enum KnownStopReason
	{
		Breakpoint,
		DataBreakpoint,
		Exited,
		SharedLibraryEvent,
		SignalReceived,
		StepComplete,
		EntryPoint,
		BreakInCompleted,
		Catchpoint,
		TooManyBreakpoints,
		Other
	}
}
