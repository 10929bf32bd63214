using ZalmeZa.Commands;

/// <summary>
/// A line of the build log with what belongs to it: the message it is part of (pending while the
/// message is read), its scope, the command line it came from, and the message or note the line
/// itself shows.
/// </summary>
public class LogLine
{
	public readonly LogLineData Data;
	public readonly IPendingMessage PendingMessage;
	public readonly ILifetimeHandle Scope;
	public readonly CommandLineAction Origin;
	public readonly BuildMessageState State;
	public readonly BuildMessage Message;

	public LogLine(LogLineData data, IPendingMessage pendingMessage, ILifetimeHandle scope, CommandLineAction origin, BuildMessageState state, BuildMessage message)
	{
		Data = data;
		PendingMessage = pendingMessage;
		Scope = scope;
		Origin = origin;
		State = state;
		Message = message;
	}
}
