using System;

/// <summary>
/// GDB has ended; Stopping is true when the engine asked for it (DebugSessionWrapper.Terminate).
/// </summary>
public class SessionEndRequestedEventArgs : EventArgs
{
	public readonly bool Stopping;

	public SessionEndRequestedEventArgs(bool stopping)
	{
		Stopping = stopping;
	}
}
