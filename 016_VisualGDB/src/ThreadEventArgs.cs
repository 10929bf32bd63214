using System;

/// <summary>
/// A thread of the debugged program started, exited or moved to another thread group (GDB's
/// inferior, GroupID "i1", ...).
/// </summary>
public class ThreadEventArgs : EventArgs
{
	public readonly ThreadEventKind Kind;
	public readonly int ThreadID;
	public readonly string GroupID;

	public ThreadEventArgs(ThreadEventKind kind, int threadID, string groupID)
	{
		Kind = kind;
		ThreadID = threadID;
		GroupID = groupID;
	}
}
