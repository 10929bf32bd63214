using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

/// <summary>
/// Runs a program on this computer to its end and collects its output lines, whatever its exit
/// code: callers read <see cref="ExitCode"/> to tell success from failure.
/// </summary>
public class ProcessRunner2
{
	readonly CommandLineAction _Action;
	readonly ILineListener _Listener;
	readonly bool _NoWindow;

	/// <summary>
	/// The exit code of the last run; -1 before a run, when the program could not start or its
	/// code could not be read.
	/// </summary>
	public int ExitCode { get; private set; } = -1;

	public ProcessRunner2(string executable, string arguments, string workingDirectory, ModifiedEnvirionment environment, ILineListener listener, bool noWindow)
	{
		_Action = new CommandLineAction { Command = executable, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		_Listener = listener;
		_NoWindow = noWindow;
	}

	/// <summary>
	/// The output lines (errors too unless ignoreStdErr; trimmed if asked), or null when the
	/// program cannot start.
	/// </summary>
	public List<string> ReadOutputLines(bool ignoreStdErr, bool trimLines)
	{
		ExitCode = -1;
		var lines = new List<string>();
		using (var process = new RunOptions(_Action, _Listener, null, _NoWindow ? RunOptions.Flags.NoWindow : RunOptions.Flags.Default, null))
		{
			process.LineReceived += (state, line) =>
			{
				if (ignoreStdErr && state == SwitchState.Off)
					return;
				lock (lines)
					lines.Add(trimLines ? line.Trim() : line);
			};
			try
			{
				process.Start();
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot start " + _Action.Command);
				return null;
			}
			process.WaitForExit();
			ExitCode = process.ExitCode ?? -1;
		}
		return lines;
	}
}
