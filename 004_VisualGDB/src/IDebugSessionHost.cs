/// <summary>
/// A GDB session that hosts the tools of a Linux target beside the debugger (deployment, code
/// coverage, live memory). Nothing calls through this interface yet: it marks the sessions that
/// have them.
/// </summary>
public interface IDebugSessionHost
{
}
