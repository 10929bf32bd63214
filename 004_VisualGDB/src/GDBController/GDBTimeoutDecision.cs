/*
 * Choices after a GDB command times out: nothing, abort it, or stop the session.
 */
namespace GDBController
{
	public enum GDBTimeoutDecision
	{
		None,
		AbortCommand,
		StopSession
	}
}
