using System.Threading;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// Where the work done for a project reports its output: the lines and messages, the command
/// lines it runs, and the event that tells it to stop.
/// </summary>
public interface ActionRunnerBase
{
	/// <summary>
	/// actionForFiltering names the command that printed the line, so that its output can be
	/// told apart; null for lines of the runner itself.
	/// </summary>
	void LogMessage(string text, OutputLineType type, CommandLineAction actionForFiltering = null);
	void LogCommand(string commandLine, CommandLineAction actionForFiltering);
	/// <summary>
	/// Set when the user stops the operation; null when it cannot be stopped.
	/// </summary>
	EventWaitHandle GetStopEvent();
	/// <summary>
	/// Reports that a build of the given kind has ended, and whether it succeeded.
	/// </summary>
	void SetBuildType(VirtualProjectBuildType buildType, bool succeeded);
	/// <summary>
	/// Clears the output shown so far, as a clean does before it starts.
	/// </summary>
	void ClearOutput();
}
