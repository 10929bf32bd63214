/// <summary>
/// A GDB session that can also start the program without the debugger (RunLaunchCommand) and
/// deploy it first. Nothing calls through this interface yet: it marks the sessions that have it.
/// </summary>
public interface IGdbLaunchSupport
{
}
