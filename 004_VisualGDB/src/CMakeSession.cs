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
	CommandLineAction Action { get; }

	/// <summary>
	/// The exit code; -1 until the program ends or when it ended without one.
	/// </summary>
	int ExitCode { get; }

	event ArgsEventHandler<CMakeSession, DebugNotification> NotificationReceived;

	/// <summary>
	/// Starts the program (once).
	/// </summary>
	void Start();

	/// <summary>
	/// Waits up to the timeout (milliseconds, -1 for no limit) for the program to end; true when
	/// it has.
	/// </summary>
	bool WaitForExit(int timeout);
}
