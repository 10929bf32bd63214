using System;

/// <summary>
/// One stop of the debugged program, as DebugSessionWrapper.Stopped reports it.
/// </summary>
public class SessionStoppedEventArgs : EventArgs
{
	public readonly StopReason Reason;

	public SessionStoppedEventArgs(StopReason reason)
	{
		Reason = reason;
	}
}
