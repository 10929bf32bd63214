using System.Collections.Generic;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;

/// <summary>
/// Runs a program on this computer to its end, showing its output in the log of an operation's
/// progress (where one is given).
/// </summary>
public static class ProcessRunner
{
	/// <summary>
	/// The output lines of the program (errors included), or null when it cannot start or exits
	/// with a non-zero code.
	/// </summary>
	public static string[] RunAndReturnOutput(IItemizedProgressReporter progress, string executable, string arguments, string workingDirectory, ModifiedEnvirionment environment)
	{
		progress?.AppendLogLine(executable + " " + arguments);
		using (var process = new RunOptions(executable, arguments, workingDirectory, environment, null, null, RunOptions.OutputFraming.Lines, null, null))
		{
			if (progress != null)
				process.LineReceived += (stream, line) => progress.AppendLogLine(line);
			List<string> lines = process.RunAndReturnResultOnSuccess(false, false);
			return lines?.ToArray();
		}
	}
}
