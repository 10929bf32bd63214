using System;
using ZalmeZa.Commands;

/// <summary>
/// The log of a running configure/build step (BuildLogManager.ConfigureOperation): output lines
/// and exceptions go into the step's build log; Complete marks the step succeeded, and Dispose
/// ends it (as failed where Complete was not called).
/// </summary>
public interface BuildEnvironment2 : IDisposable
{
	/// <summary>
	/// The runner that the step's commands report their output to.
	/// </summary>
	ActionRunnerBase Output { get; }

	void Complete();

	void WriteLine(string line, bool isError, CommandLineAction action = null);

	void ReportException(Exception ex, string title, bool createMessage, ILifetimeHandle scope = null);
	/// <summary>
	/// Opens the block of the step's log that a command's output goes into (title, when given, is
	/// its first line); disposing it closes the block. Null where the log makes no block.
	/// </summary>
	VisualGDB.Backend.AdvancedBuildLogs.IOutputScope BeginScope(CommandLineAction action, string title = null);
}
