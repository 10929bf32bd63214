/// <summary>
/// Callback contract that gets each line from a CommandChannel with its SwitchState, and a
/// termination notice whose exit code may be null.
/// </summary>
public interface ILineListener
{
	void LineReceived(CommandChannel channel, SwitchState state, string line);
	void SessionTerminated(CommandChannel channel, int? exitCode);
}
