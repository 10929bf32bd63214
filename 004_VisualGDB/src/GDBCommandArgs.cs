using System;
using System.Threading;

/// <summary>
/// A gdb command that is taking long: its name, how long it has run, the event that is set when
/// it completes, and whether it is a break-in (an interrupt of the running target) rather than an
/// ordinary command.
/// </summary>
public class GDBCommandArgs : EventArgs
{
	public string CommandName;
	public EventWaitHandle Completed;
	public TimeSpan Elapsed;
	public bool IsBreakIn;
}
