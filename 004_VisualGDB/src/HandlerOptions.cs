/// <summary>
/// Which thread a handler of an EditorEvent runs on.
/// </summary>
public enum HandlerOptions
{
	/// <summary>
	/// The GUI thread (at once when the event is raised there).
	/// </summary>
	UIThread,

	/// <summary>
	/// A thread of the thread pool.
	/// </summary>
	WorkThread,
}
