/// <summary>
/// The state of the debugged program at one stop: its threads as they were when it stopped, and
/// the thread that the debugger shows (the one that stopped, until another one is activated).
/// </summary>
public interface IDebugStopModel
{
	/// <summary>
	/// Null when the threads could not be listed.
	/// </summary>
	DebugThread[] Threads { get; }
	DebugThread CurrentThread { get; }
	/// <summary>
	/// Threads that exited (OldItems) and started (NewItems) since the stop, while the thread view
	/// follows the running program (DebugSessionModel.ContinuousExecutionRequests).
	/// </summary>
	event System.EventHandler<ItemsEventArgs<DebugThread>> ThreadsChanged;
}
