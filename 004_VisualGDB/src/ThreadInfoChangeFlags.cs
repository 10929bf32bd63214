/// <summary>
/// What a ThreadInfoEventArgs reports as loaded or changed about a thread.
/// </summary>
[System.Flags]
public enum ThreadInfoChangeFlags
{
	None = 0,
	/// <summary>
	/// The thread's id and name.
	/// </summary>
	BasicInfo = 1,
	/// <summary>
	/// The frames of its call stack (DebugThread.CallStack).
	/// </summary>
	CallStack = 2,
	/// <summary>
	/// Where it is paused (DebugThread.LocationInfo).
	/// </summary>
	PausedLocation = 4,
	/// <summary>
	/// The frames that the stack view shows (DebugThread.StackFrameLocationsAndFunctionArguments).
	/// </summary>
	StackLocationsAndVariables = 8,
}
