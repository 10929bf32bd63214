/// <summary>
/// Where a DebugSessionWrapper is in its life; NotStarted (the default) also stands for "no
/// session" in the engine.
/// </summary>
public enum GDBSessionState
{
	NotStarted = 0,
	Starting,
	Running,
	Stopped,
	TargetExited,
	Ended,
	/// <summary>
	/// GDB ended before the program was started.
	/// </summary>
	ExitedPrematurely,
	/// <summary>
	/// GDB ended while the program was still debugged, without being asked to.
	/// </summary>
	Dead,
}
