using System.Collections.Generic;
using System.Threading;
using ZalmeZa.Commands;

/// <summary>
/// A program run on this computer to its end with its output collected: RunToCompletion returns
/// the output lines, the error lines are also kept in ErrorLines, and every line goes to the line
/// handler as it arrives.
/// </summary>
internal class CapturedProcess
{
	public delegate void LineHandler(object sender, string line);

	readonly RunOptions _Process;
	readonly LineHandler _Handler;

	public readonly List<string> ErrorLines = new List<string>();

	/// <summary>
	/// The exit code once the program has ended; -1 while it runs, or when it did not start or the
	/// code could not be read.
	/// </summary>
	public int ExitCode { get; private set; } = -1;

	/// <summary>
	/// No console window is shown; with useJobObject the program ends with this one.
	/// </summary>
	public CapturedProcess(string executable, string arguments, string workingDirectory, ModifiedEnvirionment environment, LineHandler handler, bool useJobObject)
	{
		_Handler = handler;
		var action = new CommandLineAction { Command = executable, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		var flags = RunOptions.Flags.NoWindow | (useJobObject ? RunOptions.Flags.UseJobObject : RunOptions.Flags.None);
		_Process = new RunOptions(action, null, null, flags, null);
	}

	/// <summary>
	/// Runs the program to its end. The result holds the output lines, and the error lines too
	/// unless separateErrors (they always go to ErrorLines); trimLines trims each line. Null when
	/// the program cannot start.
	/// </summary>
	public List<string> RunToCompletion(bool separateErrors, bool trimLines)
	{
		var lines = new List<string>();
		_Process.LineReceived += (state, line) =>
		{
			if (trimLines)
				line = line.Trim();
			lock (lines)
			{
				if (state == SwitchState.Off)
					ErrorLines.Add(line);
				if (state == SwitchState.On || !separateErrors)
					lines.Add(line);
			}
			_Handler?.Invoke(this, line);
		};
		try
		{
			_Process.Start();
		}
		catch
		{
			return null;
		}
		_Process.WaitForExit();
		ExitCode = _Process.ExitCode ?? -1;
		_Process.Dispose();
		return lines;
	}

	/// <summary>
	/// Kills the program; with waitForExit, returns only once it has ended.
	/// </summary>
	public void Abort(bool waitForExit)
	{
		if (waitForExit)
			_Process.KillAndWait();
		else
			ThreadPool.QueueUserWorkItem(_ => _Process.KillAndWait());
	}
}
