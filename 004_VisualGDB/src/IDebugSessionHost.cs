/// <summary>
/// A GDB session that hosts the tools of a Linux target beside the debugger (deployment, code
/// coverage, live memory).
/// </summary>
public interface IDebugSessionHost
{
	/// <summary>
	/// After its tests have completed, the program runs on to its end (so that it writes its
	/// coverage data) rather than being stopped.
	/// </summary>
	bool ContinueAfterTests { get; }
}
