using System;
using ZalmeZa.Commands;

/// <summary>
/// A program run in the background whose output lines (and end) are raised as debug
/// notifications: DebugNotification.OutputNotification per line, ThreadExitNotification at the end.
/// </summary>
public interface CMakeSession : IDisposable
{
	/// <summary>
	/// The command that runs.
	/// </summary>
	CommandLineAction a_2 { get; }

	/// <summary>
	/// The exit code; -1 until the program ends or when it ended without one.
	/// </summary>
	int j_2 { get; }

	event ArgsEventHandler<CMakeSession, DebugNotification> g_2;

	/// <summary>
	/// Starts the program (once).
	/// </summary>
	void l_2();

	/// <summary>
	/// Waits up to the timeout (milliseconds, -1 for no limit) for the program to end; true when
	/// it has.
	/// </summary>
	bool n(int timeout);
}
