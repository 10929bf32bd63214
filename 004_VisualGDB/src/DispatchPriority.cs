/// <summary>
/// How urgently a dispatcher runs queued code on its GUI thread.
/// </summary>
public enum DispatchPriority
{
	Normal,
	/// <summary>
	/// After the pending input and rendering work.
	/// </summary>
	Background,
	/// <summary>
	/// When the GUI thread has nothing else to do.
	/// </summary>
	NonInteractive,
	DefaultDispatcherPriority = Normal,
}
